using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Ifc;

/// <summary>The shape an opening cuts out of its host, as the export writes it: a module's answer for the openings it
/// makes.</summary>
public interface IVoidShapes
{
    Solid? ShapeOf(IModelView m, Entity opening);
}
