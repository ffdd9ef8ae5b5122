using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Ifc;

/// <summary>The shape an opening cuts out of its host, as the export writes it.</summary>
public interface IVoidShapes
{
    Solid? ShapeOf(Entity opening);
}
