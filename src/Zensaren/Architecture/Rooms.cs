using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Rooms: a room (<c>IfcSpace</c>) is stamped at a point of its storey (<c>x</c>, <c>y</c>), and its
/// outline is the space that the storey's straight walls close around that point, found again from the
/// walls as they stand now (<c>addRoom {storeyId, x, y, height?, name?}</c>).</summary>
public static class Rooms
{
    public const string Class = "IfcSpace";

    /// <summary>A room's outline: its outer loop and the islands (free-standing walls) in it.</summary>
    public sealed record Outline(IReadOnlyList<Vec2> Outer, IReadOnlyList<IReadOnlyList<Vec2>> Islands)
    {
        public IReadOnlyList<IReadOnlyList<Vec2>> Loops => [Outer, .. Islands];
        public double GrossArea => Math.Abs(Polygon2.SignedArea(Outer)) - Islands.Sum(i => Math.Abs(Polygon2.SignedArea(i)));
        public double NetPerimeter => Loops.Sum(l => l.Select((p, i) => (l[(i + 1) % l.Count] - p).Length).Sum());
        public bool Holds(Vec2 p) => Polygon2.Contains(Outer, p) && !Islands.Any(i => Polygon2.Contains(i, p));
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Room", [new("height", "Clear height", "length", 0.1, 100)], "#e3ecc9", "element"));
        // The room's outline in plan, as its walls close it now: the IFC export reads it under these kinds.
        r.Geometry(Class, (e, m, s) => Live(e, m, s) is { } o
            ? new ElementGeometry([], [new PlanItem("room", true, o.Outer), .. o.Islands.Select(i => new PlanItem("roomIsland", true, i))]) : null);
        // Its area as its walls close it now: a stamp's {area} and the IFC export read it.
        r.Quantities(Class, (e, g, m) => Live(e, m) is { } o ? [new QuantitySet("Qto_SpaceBaseQuantities", [new("GrossArea", o.GrossArea, "AREA", "Gross area")])] : []);
        r.Command("addRoom", "Add a room", (ctx, a) =>
        {
            var m = ctx.Model;
            string storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey.");
            Spatial.Require(m, storeyId, Spatial.Storey);
            var at = Args.Point(a, "x", "y");
            var o = At(m, storeyId, at) ?? throw new CommandException("The walls close no room there.");
            if (m.OfClass(Class).FirstOrDefault(x => Spatial.StoreyOf(m, x.Id)?.Id == storeyId && Live(x, m)?.Holds(at) == true) is { } placed)
                throw new CommandException($"„{placed.Name}” is there already.");
            var attrs = new JsonObject { ["x"] = at.X, ["y"] = at.Y };
            if (Json.Number(a["height"]) is { } h) attrs["height"] = h > 0 ? h : throw new CommandException("A room's height is above 0.");
            var room = new Entity(ctx.NewId(), Class, (string?)a["name"] ?? $"Room {m.OfClass(Class).Count() + 1}", attrs, "INTERNAL");
            ctx.Add(room);
            Spatial.Contain(ctx, storeyId, room.Id);
            return new JsonObject { ["id"] = room.Id, ["area"] = Math.Round(o.GrossArea, 6) };
        });
    }

    /// <summary>The room's outline as its walls close it now; null where they do not.</summary>
    public static Outline? Live(Entity room, IModelView m, IServices? s = null) =>
        At(m, Spatial.StoreyOf(m, room.Id)?.Id, new Vec2(room.Num("x"), room.Num("y")));

    /// <summary>Where the room's stamp stands: its point, or the middle of its outline where the point has
    /// fallen out of it.</summary>
    public static Vec2 StampPoint(Entity room, Outline o)
    {
        var p = new Vec2(room.Num("x"), room.Num("y"));
        return o.Holds(p) ? p : new Vec2(o.Outer.Average(q => q.X), o.Outer.Average(q => q.Y));
    }

    /// <summary>The room's clear height: its own, else its storey's.</summary>
    public static double HeightOf(Entity room, IModelView m) => Walls.HeightOf(m, room);

    /// <summary>The space the storey's walls close around a point: the least face of the walls' faces that
    /// holds it, with the walls standing free in it as islands.</summary>
    public static Outline? At(IModelView m, string? storeyId, Vec2 p)
    {
        var segments = new List<(Vec2 A, Vec2 B)>();
        var footprints = new List<Vec2[]>();
        foreach (var w in m.OfClass("IfcWall"))
        {
            if (Spatial.StoreyOf(m, w.Id)?.Id != storeyId || w.Attrs["start"] is null || PathCurve.Of(w).IsArc) continue;
            Vec2 a = Walls.Start(w), b = Walls.End(w);
            if ((b - a).Length < 1e-6) continue;
            var bands = Walls.Section(m, w);
            double y0 = bands.Min(x => x.From), y1 = bands.Max(x => x.To);
            // Each end reaches on by half the wall's thickness, so walls drawn to each other's axis meet.
            var d = (b - a).Normalized();
            a -= d * ((y1 - y0) / 2); b += d * ((y1 - y0) / 2);
            Vec2[] c = [a + d.Perp * y0, b + d.Perp * y0, b + d.Perp * y1, a + d.Perp * y1];
            for (int i = 0; i < 4; i++) segments.Add((c[i], c[(i + 1) % 4]));
            footprints.Add(c);
        }
        // A point in a wall is in no room: the wall's own footprint is a face of the walls too.
        if (footprints.Any(c => Polygon2.Contains(c, p))) return null;
        var cycles = Cycles(segments);
        var outer = cycles.Where(c => Polygon2.SignedArea(c) > 1e-9 && Polygon2.Contains(c, p)).MinBy(c => Polygon2.SignedArea(c));
        if (outer is null) return null;
        var islands = cycles.Where(c => Polygon2.SignedArea(c) < -1e-9 && c.All(q => Polygon2.Contains(outer, q)) && !Polygon2.Contains(c, p))
            .Select(c => (IReadOnlyList<Vec2>)c.AsEnumerable().Reverse().ToList()).ToList();
        return new Outline(outer, islands);
    }

    /// <summary>The faces of the segments' arrangement, each a loop with its face on its left: bounded faces
    /// run counter-clockwise, the outside of each group of walls clockwise.</summary>
    static List<List<Vec2>> Cycles(List<(Vec2 A, Vec2 B)> segments)
    {
        var keys = new Dictionary<(long, long), int>();
        var points = new List<Vec2>();
        int Vertex(Vec2 v)
        {
            var k = ((long)Math.Round(v.X * 1e5), (long)Math.Round(v.Y * 1e5));
            if (!keys.TryGetValue(k, out int i)) { keys[k] = i = points.Count; points.Add(v); }
            return i;
        }
        var edges = new HashSet<(int, int)>();
        foreach (var (a, b) in segments)
        {
            var d = b - a;
            var ts = new List<double> { 0, 1 };
            foreach (var (c, e) in segments)
            {
                var f = e - c;
                double den = Vec2.Cross(d, f);
                if (Math.Abs(den) < 1e-12)
                {
                    // In line: the other's ends that lie on this one split it.
                    if (Math.Abs(Vec2.Cross(c - a, d)) > 1e-9 * d.Length) continue;
                    foreach (var q in new[] { c, e }) ts.Add(Vec2.Dot(q - a, d) / Vec2.Dot(d, d));
                    continue;
                }
                double t = Vec2.Cross(c - a, f) / den, u = Vec2.Cross(c - a, d) / den;
                if (u >= -1e-9 && u <= 1 + 1e-9) ts.Add(t);
            }
            var along = ts.Where(t => t >= -1e-9 && t <= 1 + 1e-9).Order().Select(t => Vertex(a + d * t)).ToList();
            for (int i = 0; i + 1 < along.Count; i++)
                if (along[i] != along[i + 1]) { edges.Add((along[i], along[i + 1])); edges.Add((along[i + 1], along[i])); }
        }
        // Round each point its neighbours in turn, counter-clockwise.
        var around = edges.GroupBy(e => e.Item1).ToDictionary(g => g.Key,
            g => g.Select(e => e.Item2).OrderBy(j => Math.Atan2(points[j].Y - points[g.Key].Y, points[j].X - points[g.Key].X)).ToList());
        var seen = new HashSet<(int, int)>();
        var cycles = new List<List<Vec2>>();
        foreach (var start in edges)
        {
            if (!seen.Add(start)) continue;
            var loop = new List<Vec2>();
            var (u, v) = start;
            while (true)
            {
                loop.Add(points[u]);
                var ring = around[v];
                // The next edge turns the most to the right of where the walk came from, keeping the face on the left.
                int w = ring[(ring.IndexOf(u) - 1 + ring.Count) % ring.Count];
                (u, v) = (v, w);
                if (!seen.Add((u, v))) break;
            }
            cycles.Add(Straight(loop));
        }
        return cycles;
    }

    /// <summary>The loop without the points that lie in line between their neighbours.</summary>
    static List<Vec2> Straight(List<Vec2> loop) =>
        [.. loop.Where((p, i) => Math.Abs(Vec2.Cross(p - loop[(i - 1 + loop.Count) % loop.Count], loop[(i + 1) % loop.Count] - p)) > 1e-9
            || Vec2.Dot(p - loop[(i - 1 + loop.Count) % loop.Count], loop[(i + 1) % loop.Count] - p) < 0)];
}
