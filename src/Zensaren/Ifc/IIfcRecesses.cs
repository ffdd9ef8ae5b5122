using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>A module's answer to the IFC export: the recess an element leaves in its host (a niche, a pocket),
/// where it leaves one.</summary>
public interface IIfcRecesses
{
    Solid? RecessOf(IModelView m, IServices services, Entity e);
}
