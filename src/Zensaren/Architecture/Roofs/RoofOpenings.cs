using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Roof windows (and dormers) a roof holds under <c>openings</c>: [{id, name, kind, x, y, width,
/// height}], each centred over a plan point, its width across the slope and its height up it. A
/// window is set in the plane it stands over, square to its slope.
/// </summary>
public static class RoofOpenings
{
    public sealed record Opening(string Id, string Name, string Kind, double X, double Y, double Width, double Height);

    public sealed record HostPlane(int PlaneIndex, double Pitch);

    public sealed record Placed(Opening Opening, HostPlane Host, Vec3[] Hole);

    public static IEnumerable<Opening> Of(Entity roof) =>
        roof.Attrs["openings"] is JsonArray a
            ? a.OfType<JsonObject>().Select((o, i) => new Opening((string?)o["id"] ?? $"o{i + 1}", (string?)o["name"] ?? $"Roof window {i + 1}",
                (string?)o["kind"] ?? "window", Json.Number(o["x"]) ?? 0, Json.Number(o["y"]) ?? 0, Json.Number(o["width"]) ?? 0.78, Json.Number(o["height"]) ?? 1.18))
            : [];

    /// <summary>Each opening where it sits on its plane; those that sit on none are told in the notes.</summary>
    public static IReadOnlyList<Placed> Place(Entity roof, RoofShape shape, IModelView m, List<string> notes)
    {
        var placed = new List<Placed>();
        foreach (var o in Of(roof))
        {
            if (o.Kind is not ("window" or "dormer")) { notes.Add($"„{o.Name}” is a roof window or a dormer."); continue; }
            var at = new Vec2(o.X, o.Y);
            int index = Enumerable.Range(0, shape.Planes.Count).FirstOrDefault(i => Polygon2.Contains([.. shape.Planes[i].Points.Select(p => p.Xy)], at), -1);
            if (index < 0) { notes.Add($"„{o.Name}” does not stand over the roof."); continue; }
            var plane = shape.Planes[index];
            var n = VecMath.NewellNormal(plane.Points).Normalized();
            // Up the slope in plan, and across it.
            var up = new Vec2(-n.X, -n.Y).Normalized();
            if (up.Length < 1e-9) { notes.Add($"„{o.Name}” stands on a level plane."); continue; }
            var across = up.Perp * -1;
            double run = o.Height * Math.Cos(plane.Pitch * Math.PI / 180) / 2;
            var corners = new[] { at - across * (o.Width / 2) - up * run, at + across * (o.Width / 2) - up * run, at + across * (o.Width / 2) + up * run, at - across * (o.Width / 2) + up * run };
            var ring = plane.Points.Select(p => p.Xy).ToList();
            if (corners.Any(c => !Polygon2.Contains(ring, c))) { notes.Add($"„{o.Name}” runs off its roof face."); continue; }
            if (placed.Any(p => p.Host.PlaneIndex == index && Overlap(p.Hole, corners))) { notes.Add($"„{o.Name}” runs into another roof window."); continue; }
            placed.Add(new Placed(o, new HostPlane(index, plane.Pitch), [.. corners.Select(c => new Vec3(c.X, c.Y, plane.ZAt(c)))]));
        }
        return placed;
    }

    private static bool Overlap(Vec3[] hole, Vec2[] corners) =>
        corners.Any(c => Polygon2.Contains([.. hole.Select(h => h.Xy)], c)) || hole.Any(h => Polygon2.Contains(corners, h.Xy));

    /// <summary>A roof window: its frame through the roof's depth, its pane at the top, its outline in plan.</summary>
    public static (List<Solid> Frames, List<Solid> Panes, PlanItem Plan) WindowGeometry(Placed p, double depth)
    {
        var n = VecMath.NewellNormal(p.Hole).Normalized();
        if (n.Z < 0) n = -n;
        var frames = new List<Solid>();
        var panes = new List<Solid>();
        if (Prism.Extrude(p.Hole, [Inset(p.Hole, 0.06)], n * (depth + 0.05), "roof-window") is { } frame) frames.Add(frame);
        if (Prism.Extrude([.. Inset(p.Hole, 0.06).Select(q => q + n * (depth - 0.01))], [], n * 0.02, "pane") is { } pane) panes.Add(pane);
        return (frames, panes, new PlanItem("roofWindow", true, [.. p.Hole.Select(q => q.Xy)]));
    }

    private static Vec3[] Inset(Vec3[] ring, double by)
    {
        var c = ring.Aggregate(Vec3.Zero, (s, q) => s + q) / ring.Length;
        return [.. ring.Select(q => q + (c - q).Normalized() * by * Math.Sqrt(2))];
    }

    /// <summary>The wall a dormer is built of, and its window's frame inset.</summary>
    const double DormerWall = 0.12, DormerFrame = 0.08;

    /// <summary>A box dormer over the hole: a front standing up from its lower edge to the level of its
    /// upper edge, a cheek each side, a flat roof of the covering's thickness over it, and glass in
    /// its front.</summary>
    public static (List<Solid> Walls, List<Solid> Roofs, List<Solid> Panes, PlanItem Plan) DormerGeometry(Placed p, double thickness)
    {
        Vec3 c0 = p.Hole[0], c1 = p.Hole[1], c2 = p.Hole[2], c3 = p.Hole[3];
        double top = Math.Max(c2.Z, c3.Z);
        var up = (c3 - c0) with { Z = 0 };
        var inward = up.Normalized() * DormerWall;
        var across = (c1 - c0).Normalized() * DormerWall;
        var walls = new List<Solid>();
        // The front, square to the slope in plan, from the plane up to the top.
        if (Prism.Extrude([c0, c1, c1 with { Z = top }, c0 with { Z = top }], [], inward, "dormer-front") is { } front) walls.Add(front);
        // The cheeks: the triangles between the plane and the top along each side.
        if (Prism.Extrude([c0, c3, c0 with { Z = top }], [], across, "dormer-cheek") is { } left) walls.Add(left);
        if (Prism.Extrude([c1, c1 with { Z = top }, c2], [], across * -1, "dormer-cheek") is { } right) walls.Add(right);
        var roofs = new List<Solid>();
        if (Prism.Extrude([.. p.Hole.Select(q => q with { Z = top })], [], Vec3.UnitZ * Math.Max(thickness, 0.02), "dormer-roof") is { } roof) roofs.Add(roof);
        var panes = new List<Solid>();
        var f = DormerFrame;
        var dir = (c1 - c0).Normalized();
        Vec3 g0 = c0 + dir * (DormerWall + f) + Vec3.UnitZ * f, g1 = c1 - dir * (DormerWall + f) + Vec3.UnitZ * f;
        if ((g1 - g0).Length > f && top - c0.Z > 3 * f && Prism.Extrude([g0, g1, g1 with { Z = top - f }, g0 with { Z = top - f }], [], inward * 0.2, "pane") is { } pane) panes.Add(pane);
        return (walls, roofs, panes, new PlanItem("dormer", true, [.. p.Hole.Select(q => q.Xy)]));
    }

    /// <summary>How many dormers have a roof of their own, and its area.</summary>
    public static (int, double) DormerRoofs(IReadOnlyList<Placed> list)
    {
        var dormers = list.Where(p => p.Opening.Kind == "dormer").ToList();
        return (dormers.Count, dormers.Sum(p => Math.Abs(Polygon2.SignedArea([.. p.Hole.Select(q => q.Xy)]))));
    }

    public static IEnumerable<Quantity> Quantities(IReadOnlyList<Placed> list)
    {
        var windows = list.Where(p => p.Opening.Kind == "window").ToList();
        if (windows.Count > 0)
        {
            yield return new("RoofWindowCount", windows.Count, "COUNT", "Roof windows");
            yield return new("RoofWindowArea", windows.Sum(w => w.Opening.Width * w.Opening.Height), "AREA", "Roof windows, area");
        }
        var dormers = list.Where(p => p.Opening.Kind == "dormer").ToList();
        if (dormers.Count > 0)
        {
            yield return new("DormerCount", dormers.Count, "COUNT", "Dormers");
            yield return new("DormerFrontArea", dormers.Sum(d => (d.Hole[1] - d.Hole[0]).Length * (Math.Max(d.Hole[2].Z, d.Hole[3].Z) - d.Hole[0].Z)), "AREA", "Dormer fronts");
        }
    }
}
