using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Walls as path elements: their axis and the width of their layers.</summary>
public sealed class WallPaths : IPathElements
{
    public bool Is(Entity e) => e.Class == "IfcWall" && e.Attrs["start"] != null && e.Attrs["end"] != null;

    public (Vec2 A, Vec2 B) Axis(IModelView m, Entity e) => (Walls.Start(e), Walls.End(e));

    public (double From, double To) Width(IModelView m, Entity e)
    {
        var bands = Walls.Section(m, e);
        return (bands.Min(b => b.From), bands.Max(b => b.To));
    }
}
