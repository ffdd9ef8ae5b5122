using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>The roofs over a wall, and the line their underside draws along its axis.</summary>
public static class RoofTop
{
    /// <summary>A wall's axis as the top is worked out on it: its start, direction and length, its
    /// base level, its own height and its thickness.</summary>
    public sealed record WallAxis(Vec2 A, Vec2 Dir, double Length, double Base, double Height, double Thickness)
    {
        public Vec2 B => A + Dir * Length;
    }

    /// <summary>The roof's solved shape; null for a flat roof or one that does not solve.</summary>
    public static RoofShape? ShapeOf(Entity roof, IModelView m) =>
        Roof.Resolve(roof, m) is { Flat: false } r ? Roof.Solve(r).Shape : null;

    /// <summary>The pitched roofs whose eaves reach over the wall's middle.</summary>
    public static IEnumerable<Entity> RoofsOver(string wallId, IModelView m)
    {
        if (m.Get(wallId) is not { } wall || wall.Attrs["start"] is null) return [];
        var mid = Walls.Start(wall) + (Walls.End(wall) - Walls.Start(wall)) * 0.5;
        return m.OfClass("IfcRoof").Where(r => Roof.Resolve(r, m) is { Flat: false } res && Polygon2.Contains(Roof.EaveOutline(res), mid));
    }

    /// <summary>The underside of the roofs over the wall along its axis, as (x along, height over the
    /// base), where it comes below the wall's top or rises over it; null when no roof is over it or the
    /// wall keeps its own top.</summary>
    public static List<(double X, double H)>? Profile(Entity wall, WallAxis w, IModelView m)
    {
        string mode = wall.Str("roofTop") ?? "auto";
        if (mode == "none" || w.Length < 1e-6) return null;
        var roofs = mode == "attach" && wall.Attrs["roofIds"] is JsonArray ids
            ? ids.Select(x => (string?)x).OfType<string>().Select(m.Get).OfType<Entity>().Where(e => e.Class == "IfcRoof").ToList()
            : RoofsOver(wall.Id, m).ToList();
        // A framed roof sits on its wall plates: where its underside lies no higher than the plates'
        // top, the roof bears on the wall through them and the wall keeps its own top.
        var planes = roofs.Select(r => (Shape: ShapeOf(r, m), Seat: Roof.Resolve(r, m) is { Framed: true } ? Roof.WallPlate.Depth : 0))
            .Where(x => x.Shape is not null).SelectMany(x => x.Shape!.Planes.Select(p => (Plane: p, x.Seat))).ToList();
        if (planes.Count == 0) return null;
        // Stations: the ends and wherever the axis crosses a plane's edge.
        var us = new SortedSet<double> { 0, w.Length };
        foreach (var (plane, _) in planes)
            for (int i = 0; i < plane.Points.Count; i++)
            {
                Vec2 a = plane.Points[i].Xy, b = plane.Points[(i + 1) % plane.Points.Count].Xy;
                double den = Vec2.Cross(w.Dir, b - a);
                if (Math.Abs(den) < 1e-12) continue;
                double u = Vec2.Cross(a - w.A, b - a) / den, t = Vec2.Cross(a - w.A, w.Dir) / den;
                if (u > 1e-9 && u < w.Length - 1e-9 && t >= -1e-9 && t <= 1 + 1e-9) us.Add(u);
            }
        // And wherever a plane rises past the plates' top, where the wall's own top gives way to the roof's.
        foreach (var (plane, seat) in planes)
        {
            double z0 = plane.ZAt(w.A) - w.Base, z1 = plane.ZAt(w.B) - w.Base;
            if (Math.Abs(z1 - z0) > 1e-12 && (w.Height + seat - z0) / (z1 - z0) * w.Length is var u && u > 1e-9 && u < w.Length - 1e-9) us.Add(u);
        }
        double? At(double u)
        {
            var p = w.A + w.Dir * u;
            var over = planes.Where(pl => Polygon2.Contains([.. pl.Plane.Points.Select(q => q.Xy)], p))
                .Select(pl => pl.Plane.ZAt(p) - w.Base is var h && h <= w.Height + pl.Seat + 1e-6 ? w.Height : h).ToList();
            return over.Count > 0 ? over.Min() : null;
        }
        var profile = new List<(double X, double H)>();
        foreach (var u in us)
        {
            // Just before and after each station: where the height steps there, the profile keeps both; an end
            // takes the height just inside the wall.
            double before = At(Math.Max(0, u - 1e-4)) ?? w.Height, after = At(Math.Min(w.Length, u + 1e-4)) ?? w.Height;
            if (u > 0 && u < w.Length && Math.Abs(before - after) > 1e-3) { profile.Add((u, before)); profile.Add((u, after)); }
            else profile.Add((u, u <= 0 ? after : u >= w.Length ? before : At(u) ?? w.Height));
        }
        return profile.All(p => Math.Abs(p.H - w.Height) < 1e-6) ? null : profile;
    }
}
