using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture.Stairs;

/// <summary>Stairs as the floors they pass through see them.</summary>
public static class StairBuilder
{
    /// <summary>The hole a stair needs in a floor: the stair's own outline in plan, where it has one.</summary>
    public static IReadOnlyList<Vec2>? OpeningContour(IModelView m, Entity stair)
    {
        var outline = Slabs.Contour(stair);
        return outline.Count >= 3 ? outline : null;
    }
}
