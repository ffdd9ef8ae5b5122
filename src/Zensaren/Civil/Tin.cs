using System.Globalization;
using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>
/// A triangulated irregular network: the surveyed points and the triangles over them, counter-
/// clockwise in plan. Built by Delaunay triangulation in plan, with breaklines forced in as edges.
/// </summary>
public sealed class Tin(IReadOnlyList<Vec3> points, IReadOnlyList<(int A, int B, int C)> triangles)
{
    public IReadOnlyList<Vec3> Points { get; } = points;
    public IReadOnlyList<(int A, int B, int C)> Triangles { get; } = triangles;

    /// <summary>Whether the points span a surface: three at least that do not lie on one line in plan.</summary>
    public static bool Spans(IReadOnlyList<Vec3> pts)
    {
        if (pts.Count < 3) return false;
        Vec3 a = pts[0];
        int j = -1;
        for (int i = 1; i < pts.Count && j < 0; i++) if ((pts[i].Xy - a.Xy).Length > 1e-6) j = i;
        if (j < 0) return false;
        Vec2 d = (pts[j].Xy - a.Xy).Normalized();
        return pts.Any(p => Math.Abs(Vec2.Cross(d, p.Xy - a.Xy)) > 1e-6);
    }

    /// <summary>
    /// The points of a survey file: a point a line as "x y z", "x,y,z" or "name x y z ..." (a
    /// leading name or whole-number point id is passed over); lines that are no point are skipped.
    /// </summary>
    public static List<Vec3> ParseSurveyPoints(string text)
    {
        var pts = new List<Vec3>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal)) continue;
            var tokens = line.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            var nums = tokens.Select(t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null).ToList();
            int first = nums.FindIndex(n => n is not null);
            if (first < 0) continue;
            var run = nums.Skip(first).TakeWhile(n => n is not null).Select(n => n!.Value).ToList();
            // A point id ahead of the coordinates: four numbers or more, the first a whole one.
            if (first == 0 && run.Count >= 4 && run[0] == Math.Floor(run[0]) && !tokens[0].Contains('.')) run.RemoveAt(0);
            if (run.Count < 3 || !run.Take(3).All(double.IsFinite)) continue;
            pts.Add(new Vec3(run[0], run[1], run[2]));
        }
        return pts;
    }

    /// <summary>The Delaunay triangulation of the points in plan, each constraint an edge of it.
    /// Points on one plan position are taken once, the first of them.</summary>
    public static Tin Delaunay(IReadOnlyList<Vec3> pts, IReadOnlyList<(int, int)> constraints)
    {
        var first = new Dictionary<(long, long), int>();
        var map = new int[pts.Count];
        var unique = new List<int>();
        for (int i = 0; i < pts.Count; i++)
        {
            var key = ((long)Math.Round(pts[i].X * 1e6), (long)Math.Round(pts[i].Y * 1e6));
            if (first.TryGetValue(key, out int was)) { map[i] = was; continue; }
            first[key] = map[i] = i;
            unique.Add(i);
        }
        if (!Spans([.. unique.Select(i => pts[i])])) return new Tin(pts, []);
        var tris = BowyerWatson(pts, unique);
        var fixedEdges = constraints.Select(c => (map[c.Item1], map[c.Item2])).Where(c => c.Item1 != c.Item2).Distinct().ToList();
        if (fixedEdges.Count > 0) tris = Constrained.Apply(pts, tris, fixedEdges);
        return new Tin(pts, tris);
    }

    private static List<(int A, int B, int C)> BowyerWatson(IReadOnlyList<Vec3> pts, List<int> ids)
    {
        double minX = ids.Min(i => pts[i].X), maxX = ids.Max(i => pts[i].X);
        double minY = ids.Min(i => pts[i].Y), maxY = ids.Max(i => pts[i].Y);
        double span = Math.Max(maxX - minX, maxY - minY), cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        // The super triangle's corners are extra points past the end of the list.
        var all = new List<Vec2>(pts.Select(p => p.Xy))
        {
            new(cx - 100 * span, cy - 100 * span), new(cx + 100 * span, cy - 100 * span), new(cx, cy + 100 * span),
        };
        int s0 = pts.Count;
        var tris = new List<(int A, int B, int C, Vec2 Centre, double R2)> { Circum(all, s0, s0 + 1, s0 + 2) };
        foreach (int p in ids.OrderBy(i => pts[i].X).ThenBy(i => pts[i].Y))
        {
            Vec2 q = all[p];
            // The triangles whose circle holds the point are taken out by the scan that finds them, in
            // their order; a search of the found ones for every triangle cost seconds on a large survey.
            var bad = new List<(int A, int B, int C, Vec2 Centre, double R2)>();
            tris.RemoveAll(t =>
            {
                bool inside = (q - t.Centre).Length * (q - t.Centre).Length < t.R2 * (1 + 1e-12);
                if (inside) bad.Add(t);
                return inside;
            });
            var edges = new Dictionary<(int, int), int>();
            foreach (var t in bad)
                foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                {
                    var key = e.Item1 < e.Item2 ? e : (e.Item2, e.Item1);
                    edges[key] = edges.GetValueOrDefault(key) + 1;
                }
            foreach (var t in bad)
                foreach (var (a, b) in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                    if (edges[a < b ? (a, b) : (b, a)] == 1 && Math.Abs(Vec2.Cross(all[b] - all[a], q - all[a])) > 1e-14)
                        tris.Add(Circum(all, a, b, p));
        }
        return [.. tris.Where(t => t.A < s0 && t.B < s0 && t.C < s0).Select(t => (t.A, t.B, t.C))];
    }

    // A triangle turned counter-clockwise, with its circumcircle.
    private static (int, int, int, Vec2, double) Circum(List<Vec2> v, int a, int b, int c)
    {
        if (Vec2.Cross(v[b] - v[a], v[c] - v[a]) < 0) (b, c) = (c, b);
        Vec2 pa = v[a], pb = v[b], pc = v[c];
        double d = 2 * (pa.X * (pb.Y - pc.Y) + pb.X * (pc.Y - pa.Y) + pc.X * (pa.Y - pb.Y));
        if (Math.Abs(d) < 1e-300) return (a, b, c, pa, double.PositiveInfinity);
        double a2 = pa.X * pa.X + pa.Y * pa.Y, b2 = pb.X * pb.X + pb.Y * pb.Y, c2 = pc.X * pc.X + pc.Y * pc.Y;
        var centre = new Vec2((a2 * (pb.Y - pc.Y) + b2 * (pc.Y - pa.Y) + c2 * (pa.Y - pb.Y)) / d,
                              (a2 * (pc.X - pb.X) + b2 * (pa.X - pc.X) + c2 * (pb.X - pa.X)) / d);
        double r = (pa - centre).Length;
        return (a, b, c, centre, r * r);
    }
}
