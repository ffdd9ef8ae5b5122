using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The elements that run along a path and join at their ends (walls, beams): which they are,
/// their axis and their width, as the module that owns them reads them.</summary>
public interface IPathElements
{
    bool Is(Entity e);

    /// <summary>The element's axis, start to end.</summary>
    (Vec2 A, Vec2 B) Axis(IModelView m, Entity e);

    /// <summary>Its section across the axis: from its right face to its left (negative to positive).</summary>
    (double From, double To) Width(IModelView m, Entity e);
}
