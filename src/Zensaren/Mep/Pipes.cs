using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The geometry of runs: tubes and boxes along a leg, stations along a route, filleted bends
/// and offset lines.</summary>
public static class Pipes
{
    /// <summary>A round tube from a to b; null where it has no length or radius.</summary>
    public static Solid? Tube(Vec3 a, Vec3 b, double r, int segments, string key)
    {
        Vec3 axis = b - a;
        if (axis.Length < 1e-9 || r <= 0) return null;
        int n = segments >= 3 ? segments : 12;
        var (u, v) = Across(axis);
        var ring = Enumerable.Range(0, n).Select(k => a + u * (r * Math.Cos(2 * Math.PI * k / n)) + v * (r * Math.Sin(2 * Math.PI * k / n))).ToList();
        return Prism.Extrude(ring, [], axis, key);
    }

    /// <summary>A rectangular duct from a to b, w wide and h high; null where it has no length.</summary>
    public static Solid? Box(Vec3 a, Vec3 b, double w, double h, string key)
    {
        Vec3 axis = b - a;
        if (axis.Length < 1e-9 || w <= 0 || h <= 0) return null;
        var (u, v) = Across(axis);
        Vec3 W = u * (w / 2), H = v * (h / 2);
        return Prism.Extrude([a - W - H, a + W - H, a + W + H, a - W + H], [], axis, key);
    }

    /// <summary>Two unit directions square to the axis and to each other: the first level where it can be.</summary>
    private static (Vec3 U, Vec3 V) Across(Vec3 axis)
    {
        Vec3 d = axis.Normalized();
        Vec3 u = Math.Abs(d.Z) > 0.99 ? new Vec3(1, 0, 0) : Vec3.Cross(Vec3.UnitZ, d).Normalized();
        return (u, Vec3.Cross(d, u).Normalized());
    }

    /// <summary>The station along the route of the point nearest to p, and how far p is from it.</summary>
    public static (double Station, double Distance) Nearest(IReadOnlyList<Vec2> pts, Vec2 p) =>
        pts.Count == 1 ? (0, (pts[0] - p).Length) : new PolylineEdits.Line([.. pts], null).Nearest(p);

    /// <summary>The point at a station, the leg it lies on, and that leg's direction; clamped to the route.</summary>
    public static (Vec2 At, int Leg, Vec2 Direction) AtStation(IReadOnlyList<Vec2> pts, double station)
    {
        if (pts.Count == 0) return (default, 0, new Vec2(1, 0));
        if (pts.Count == 1) return (pts[0], 0, new Vec2(1, 0));
        double before = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            Vec2 leg = pts[i] - pts[i - 1];
            double l = leg.Length;
            if (station <= before + l || i == pts.Count - 1)
            {
                double t = l < 1e-12 ? 0 : Math.Clamp((station - before) / l, 0, 1);
                return (pts[i - 1] + leg * t, i - 1, l < 1e-12 ? new Vec2(1, 0) : leg / l);
            }
            before += l;
        }
        return (pts[^1], pts.Count - 2, new Vec2(1, 0));
    }

    public static double Length(IReadOnlyList<Vec2> pts) => new PolylineEdits.Line([.. pts], null).Length;

    /// <summary>A line with its corners rounded: the straight pieces between the bends, and the points of
    /// each bend's arc. A bend's radius shrinks where a leg is too short to hold it.</summary>
    public static (List<(Vec3, Vec3)> Straights, List<List<Vec3>> Arcs) Fillet(List<Vec3> line, double radius)
    {
        line = Distinct(line);
        var straights = new List<(Vec3, Vec3)>();
        var arcs = new List<List<Vec3>>();
        Vec3 from = line.Count > 0 ? line[0] : Vec3.Zero;
        for (int i = 1; i + 1 < line.Count; i++)
        {
            Vec3 a = line[i] - line[i - 1], b = line[i + 1] - line[i];
            double la = a.Length, lb = b.Length;
            if (la < 1e-9 || lb < 1e-9) continue;
            Vec3 u1 = a / la, u2 = b / lb;
            double turn = Math.Acos(Math.Clamp(Vec3.Dot(u1, u2), -1, 1));
            if (turn < 1e-6 || Math.PI - turn < 1e-6) continue;
            double cut = Math.Min(radius * Math.Tan(turn / 2), Math.Min(la, lb) / 2);
            double r = cut / Math.Tan(turn / 2);
            Vec3 t1 = line[i] - u1 * cut, t2 = line[i] + u2 * cut;
            straights.Add((from, t1));
            Vec3 centre = line[i] + (u2 - u1).Normalized() * (r / Math.Cos(turn / 2));
            Vec3 p = t1 - centre, q = t2 - centre;
            var arc = new List<Vec3>();
            const int steps = 6;
            for (int k = 0; k <= steps; k++)
            {
                double f = (double)k / steps;
                // The arc between the tangent points: a straight blend pushed back out onto the radius.
                Vec3 blend = p * (1 - f) + q * f;
                arc.Add(centre + blend.Normalized() * r);
            }
            arcs.Add(arc);
            from = t2;
        }
        if (line.Count > 1) straights.Add((from, line[^1]));
        return (straights, arcs);
    }

    /// <summary>The line without its repeated points (a double click): they make no leg, and the corner stays.</summary>
    public static List<Vec3> Distinct(List<Vec3> line) => [.. line.Where((p, i) => i == 0 || (p - line[i - 1]).Length >= 1e-9)];

    /// <summary>A polyline offset to its left by the distance, its corners mitred.</summary>
    public static List<Vec2> Offset(List<Vec2> pts, double offset)
    {
        var result = new List<Vec2>(pts.Count);
        for (int i = 0; i < pts.Count; i++)
        {
            Vec2? prev = i > 0 ? (pts[i] - pts[i - 1]).Normalized() : null;
            Vec2? next = i + 1 < pts.Count ? (pts[i + 1] - pts[i]).Normalized() : null;
            Vec2 n1 = (prev ?? next ?? new Vec2(1, 0)).Perp, n2 = (next ?? prev ?? new Vec2(1, 0)).Perp;
            if (prev is { } d1 && next is { } d2
                && Intersect(pts[i - 1] + n1 * offset, d1, pts[i + 1] + n2 * offset, d2) is { } corner)
                result.Add(corner);
            else result.Add(pts[i] + n1 * offset);
        }
        return result;
    }

    /// <summary>Where the line through p along d meets the line through q along e; null where they are parallel.</summary>
    public static Vec2? Intersect(Vec2 p, Vec2 d, Vec2 q, Vec2 e)
    {
        double den = Vec2.Cross(d, e);
        if (Math.Abs(den) < 1e-12 * Math.Max(1, d.Length * e.Length)) return null;
        double t = Vec2.Cross(q - p, e) / den;
        return p + d * t;
    }
}
