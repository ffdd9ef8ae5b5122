using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A door's or window's body: its frame's depth across the wall, where the frame stands, filling its opening.</summary>
public static class JoineryBodies
{
    public static ElementGeometry? Geometry(Entity e, IModelView m, IServices? services)
    {
        if (Openings.OpeningOf(m, e.Id) is not { } o || Openings.WallOf(m, o.Id) is not { } wall || Openings.SpecOf(m, e.Id) is not { } spec) return null;
        var p = Openings.Place(m, o);
        var f = Openings.FrameOf(m, wall, p.Along);
        // The frame stands its offset in from the wall's middle, towards the face the fill is turned from.
        double y = f.Centre - (e.Bool("flipSide") ? -1 : 1) * spec.Frame.Offset, half = spec.Frame.Depth / 2, a0 = p.Along - p.Width / 2, a1 = p.Along + p.Width / 2;
        Vec2 At(double a, double b) => f.Start + f.Dir * a + f.Left * b;
        var solid = Prism.ExtrudeFootprint([At(a0, y - half), At(a1, y - half), At(a1, y + half), At(a0, y + half)], f.Z + p.Sill, p.Height, e.Class);
        return solid is null ? null : new ElementGeometry([new GeometryPart(e.Name, e.Class == "IfcDoor" ? "#8a6a4a" : "#9cc7e6", solid, null, "body")]);
    }
}
