using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Outlines whose edges may be arcs: the corners under one key, and under another (arcs) one rise
/// per edge, the edge from corner i to corner i+1 (see <see cref="PathCurve"/>). An outline without
/// an arc keeps no rises at all.
/// </summary>
public static class ArcOutline
{
    public static List<Vec2> CornersOf(Entity e, string key) => [.. PointsOf(e.Attrs[key])];

    /// <summary>The stored rises, one per corner, or null where there are none or they do not fit.</summary>
    public static double[]? RisesOf(Entity e, string key = "contour", string arcsKey = "arcs") =>
        Rises(e.Attrs[arcsKey], CornersOf(e, key).Count)?.ToArray();

    /// <summary>n rises read from JSON; null where it is not a list of n numbers or bends nothing.</summary>
    public static IReadOnlyList<double>? Rises(JsonNode? arcs, int n)
    {
        if (arcs is not JsonArray a || a.Count != n) return null;
        var r = a.Select(x => Json.Number(x) ?? double.NaN).ToArray();
        return r.Any(double.IsNaN) || r.All(x => x == 0) ? null : r;
    }

    /// <summary>A request's rises for n corners: its own list (missing entries straight), else the
    /// old ones where they still fit; null for an outline without arcs.</summary>
    public static double[]? RisesArg(JsonNode? arcs, int n, double[]? was)
    {
        if (arcs is JsonArray a)
        {
            var r = Enumerable.Range(0, n).Select(i => i < a.Count ? Json.Number(a[i]) ?? 0 : 0).ToArray();
            return r.All(x => x == 0) ? null : r;
        }
        return was is { } w && w.Length == n && w.Any(x => x != 0) ? w : null;
    }

    /// <summary>The edge from corner i to the next.</summary>
    public static PathCurve Edge(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i) =>
        new(corners[i], corners[(i + 1) % corners.Count], rises is { } r && i < r.Count ? r[i] : 0);

    /// <summary>The outline's points, each arc widened into steps, with its elliptical edges drawn out
    /// too; which edge each point came from goes into the map.</summary>
    public static List<Vec2> Points(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, List<int>? map = null, IReadOnlyList<EllipseEdge?>? ellipses = null)
    {
        var pts = new List<Vec2>();
        for (int i = 0; i < corners.Count; i++)
        {
            var edge = ellipses is { } el && i < el.Count && el[i] is { } e
                ? e.Points(corners[i], corners[(i + 1) % corners.Count])
                : Edge(corners, rises, i).Widened();
            foreach (var p in edge) { pts.Add(p); map?.Add(i); }
        }
        return pts;
    }

    /// <summary>The area, positive counter-clockwise, arcs and ellipses included.</summary>
    public static double SignedArea(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, IReadOnlyList<EllipseEdge?>? ellipses) =>
        ellipses is null ? SignedArea(corners, rises) : Polygon2.SignedArea(Points(corners, rises, null, ellipses));

    public static double Perimeter(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, IReadOnlyList<EllipseEdge?>? ellipses)
    {
        if (ellipses is null) return Enumerable.Range(0, corners.Count).Sum(i => Edge(corners, rises, i).Length);
        var pts = Points(corners, rises, null, ellipses);
        return pts.Select((p, i) => (pts[(i + 1) % pts.Count] - p).Length).Sum();
    }

    /// <summary>The element's outline as it is built: corners and arcs widened into points.</summary>
    public static IReadOnlyList<Vec2> BuiltOf(Entity e, string key = "contour", string arcsKey = "arcs")
    {
        var corners = CornersOf(e, key);
        return corners.Count < 3 ? corners : Points(corners, Rises(e.Attrs[arcsKey], corners.Count));
    }

    /// <summary>The area, positive counter-clockwise, arcs included.</summary>
    public static double SignedArea(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises)
    {
        double area = Polygon2.SignedArea(corners);
        for (int i = 0; i < corners.Count && rises is not null; i++)
        {
            // A bulge to the right of the edge adds what lies between chord and arc.
            var edge = Edge(corners, rises, i);
            area -= Math.Sign(edge.Rise) * edge.SegmentArea;
        }
        return area;
    }

    public static double AreaOf(Entity e, string key, string arcsKey)
    {
        var corners = CornersOf(e, key);
        return corners.Count < 3 ? 0 : Math.Abs(SignedArea(corners, Rises(e.Attrs[arcsKey], corners.Count)));
    }

    public static double PerimeterOf(Entity e, string key, string arcsKey)
    {
        var corners = CornersOf(e, key);
        return Perimeter(corners, Rises(e.Attrs[arcsKey], corners.Count), null);
    }

    /// <summary>
    /// An outline checked before it is kept: repeated corners go, it must enclose an area without
    /// crossing itself, and it turns counter-clockwise (its rises reversed and turned with it).
    /// </summary>
    public static (List<Vec2> Built, double[]? Rises) Check(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, string what)
    {
        var kept = new List<Vec2>();
        var keptRises = new List<double>();
        for (int i = 0; i < corners.Count; i++)
        {
            if (kept.Count > 0 && (corners[i] - kept[^1]).Length <= 1e-6) { keptRises[^1] = rises is { } r0 && i < r0.Count ? r0[i] : 0; continue; }
            kept.Add(corners[i]);
            keptRises.Add(rises is { } r && i < r.Count ? r[i] : 0);
        }
        if (kept.Count > 1 && (kept[0] - kept[^1]).Length <= 1e-6) { kept.RemoveAt(kept.Count - 1); keptRises.RemoveAt(keptRises.Count - 1); }
        var arcs = keptRises.Any(x => x != 0) ? keptRises : null;
        if (kept.Count < 3 || Math.Abs(SignedArea(kept, arcs)) < 1e-6)
            throw new CommandException($"{what} needs an outline that encloses an area.");
        if (Crosses(Points(kept, arcs)))
            throw new CommandException($"{what}'s outline crosses itself.");
        if (SignedArea(kept, arcs) < 0)
        {
            // Walked the other way, edge i runs from corner i+1 back to corner i, and bulges to the other side.
            kept.Reverse();
            if (arcs is not null)
            {
                var turned = new List<double>();
                for (int i = 0; i < kept.Count; i++) turned.Add(-keptRises[(2 * kept.Count - 2 - i) % kept.Count]);
                arcs = turned;
            }
        }
        return (kept, arcs?.ToArray());
    }

    /// <summary>Writes the rises under arcsKey, or removes the key for an outline without arcs.</summary>
    public static void Write(JsonObject attrs, IReadOnlyList<double>? rises, string arcsKey = "arcs")
    {
        if (rises is null || rises.All(x => x == 0)) attrs.Remove(arcsKey);
        else attrs[arcsKey] = new JsonArray(rises.Select(x => (JsonNode?)Math.Round(x, 9)).ToArray());
    }

    /// <summary>Corner i rounded by an arc of that radius, tangent to both its edges.</summary>
    public static (IReadOnlyList<Vec2>, IReadOnlyList<double>?) Fillet(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i, double r)
    {
        if (!(r > 0)) throw new CommandException("A corner is rounded with a radius above zero.");
        var (p, q, prev, next) = Legs(corners, rises, i);
        // The tangent points lie r / tan(half the corner's angle) from the corner.
        double angle = Math.Acos(Math.Clamp(Vec2.Dot(prev, next), -1, 1));
        double d = r / Math.Tan(angle / 2);
        var (a, b) = Cut(corners, i, prev, next, d);
        // The arc turns the way the corner does: right at a left turn, so it bulges toward the corner.
        double chord = (b - a).Length;
        double sweep = Math.PI - angle;
        double rise = r * (1 - Math.Cos(sweep / 2)) * (Vec2.Cross(-prev, next) > 0 ? -1 : 1);
        return Replace(corners, rises, i, a, b, chord > 1e-9 ? rise : 0);
    }

    /// <summary>Corner i cut off by a straight edge, that far along each of its edges.</summary>
    public static (IReadOnlyList<Vec2>, IReadOnlyList<double>?) Chamfer(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i, double d)
    {
        if (!(d > 0)) throw new CommandException("A corner is cut with a distance above zero.");
        var (_, _, prev, next) = Legs(corners, rises, i);
        var (a, b) = Cut(corners, i, prev, next, d);
        return Replace(corners, rises, i, a, b, 0);
    }

    private static (Vec2, Vec2, Vec2 Prev, Vec2 Next) Legs(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i)
    {
        int n = corners.Count;
        if (Edge(corners, rises, (i + n - 1) % n).IsArc || Edge(corners, rises, i).IsArc)
            throw new CommandException("Only a corner between two straight edges is rounded or cut.");
        Vec2 c = corners[i];
        Vec2 prev = (corners[(i + n - 1) % n] - c).Normalized(), next = (corners[(i + 1) % n] - c).Normalized();
        if (Math.Abs(Vec2.Cross(prev, next)) < 1e-9) throw new CommandException("The corner is straight: there is nothing to round.");
        return (corners[(i + n - 1) % n], corners[(i + 1) % n], prev, next);
    }

    private static (Vec2, Vec2) Cut(IReadOnlyList<Vec2> corners, int i, Vec2 prev, Vec2 next, double d)
    {
        int n = corners.Count;
        Vec2 c = corners[i];
        if (d >= (corners[(i + n - 1) % n] - c).Length - 1e-9 || d >= (corners[(i + 1) % n] - c).Length - 1e-9)
            throw new CommandException("That is more than the corner's edges are long.");
        return (c + prev * d, c + next * d);
    }

    private static (IReadOnlyList<Vec2>, IReadOnlyList<double>?) Replace(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i, Vec2 a, Vec2 b, double rise)
    {
        var c = corners.ToList();
        var r = Enumerable.Range(0, corners.Count).Select(k => rises is { } x && k < x.Count ? x[k] : 0).ToList();
        // Corner i becomes a then b; the new edge a→b takes the rise, b→next keeps corner i's.
        c[i] = a;
        c.Insert(i + 1, b);
        r.Insert(i, rise);
        return (c, r.Any(x => x != 0) ? r : null);
    }

    private static IEnumerable<Vec2> PointsOf(JsonNode? node) =>
        node is JsonArray a
            ? a.OfType<JsonArray>().Where(p => p.Count >= 2 && Json.Number(p[0]) is not null && Json.Number(p[1]) is not null)
                .Select(p => new Vec2(Json.Number(p[0])!.Value, Json.Number(p[1])!.Value))
            : [];

    /// <summary>Whether two edges of the ring cross (neighbours excepted).</summary>
    private static bool Crosses(IReadOnlyList<Vec2> ring)
    {
        int n = ring.Count;
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue;
                Vec2 a = ring[i], b = ring[(i + 1) % n], c = ring[j], d = ring[(j + 1) % n];
                double d1 = Vec2.Cross(b - a, c - a), d2 = Vec2.Cross(b - a, d - a);
                double d3 = Vec2.Cross(d - c, a - c), d4 = Vec2.Cross(d - c, b - c);
                if (d1 * d2 < -1e-18 && d3 * d4 < -1e-18) return true;
            }
        return false;
    }
}
