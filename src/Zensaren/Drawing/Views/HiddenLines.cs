using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>
/// The line work of solids seen in a frame: where the frame's plane cuts them (closed loops), and
/// their edges within the depth seen, in projection where a face beside them looks at the viewer and
/// hidden where none does. Each solid hides only its own back; what one solid hides of another is
/// not worked out (the 3D renderer, which does, is not in this program).
/// </summary>
public static class HiddenLines
{
    /// <summary>The loops a plane cuts of the solid passed in as <see cref="Owner"/>.</summary>
    public sealed record CutLoops(int Owner, IReadOnlyList<Vec2[]> Loops);

    /// <summary>An edge of the solid passed in as <see cref="Owner"/>, in view coordinates.</summary>
    public sealed record Edge(int Owner, Vec2 A, Vec2 B);

    public sealed record Result(List<CutLoops> Cut, List<Edge> Projection, List<Edge> Hidden);

    /// <summary>An edge between faces turned less than this (in cosine) is a soft edge of a smooth surface.</summary>
    private const double SoftTurn = 0.866;

    /// <param name="cut">Whether the frame's plane cuts: then only what lies beyond it is seen.</param>
    /// <param name="depth">How far beyond the plane the view sees.</param>
    /// <param name="hidden">Whether hidden edges are given.</param>
    /// <param name="seamKeys">Each solid's seam key (kept for the faces' joins; the edges do not read it).</param>
    /// <param name="span">The view's window across, where it has one; <paramref name="rise"/> the window up.</param>
    /// <param name="smooth">Whether each solid's surface is smooth.</param>
    public static Result Draw(IReadOnlyList<(Solid Solid, int Owner)> solids, ViewFrame frame, bool cut, double depth, bool hidden,
        IReadOnlyList<string> seamKeys, (double Min, double Max)? span, (double Min, double Max)? rise, IReadOnlyList<bool> smooth)
    {
        var result = new Result([], [], []);
        for (int k = 0; k < solids.Count; k++)
        {
            var (solid, owner) = solids[k];
            var d = solid.Vertices.Select(frame.Depth).ToArray();
            if (d.Length == 0 || d.Min() > depth + 1e-9 || (cut && d.Max() < -1e-9)) continue;
            if (cut && d.Min() < 0 && d.Max() > 0 && Held(Section(solid, d, frame), span, rise) is { Count: > 0 } loops)
                result.Cut.Add(new CutLoops(owner, loops));
            Edges(solid, d, frame, cut, depth, hidden, span, rise, k < smooth.Count && smooth[k], owner, result);
        }
        return result;
    }

    /// <summary>The loops where the plane (depth 0) cuts the solid, in view coordinates.</summary>
    private static List<Vec2[]> Section(Solid s, double[] d, ViewFrame frame)
    {
        var segments = new List<(Vec2 A, Vec2 B)>();
        foreach (var face in s.Faces)
        {
            var along = Vec3.Cross(face.Normal, frame.Dir);
            if (along.Length < 1e-12) continue;
            var hits = new List<Vec3>();
            foreach (var loop in face.Holes.Prepend(face.Outer))
                for (int i = 0; i < loop.Length; i++)
                {
                    int a = loop[i], b = loop[(i + 1) % loop.Length];
                    // A vertex on the plane counts as beyond it, so a crossing is counted once.
                    if ((d[a] >= 0) == (d[b] >= 0)) continue;
                    hits.Add(s.Vertices[a] + (s.Vertices[b] - s.Vertices[a]) * (d[a] / (d[a] - d[b])));
                }
            hits.Sort((p, q) => Vec3.Dot(p, along).CompareTo(Vec3.Dot(q, along)));
            for (int i = 0; i + 1 < hits.Count; i += 2)
            {
                Vec2 p = frame.Map(hits[i]), q = frame.Map(hits[i + 1]);
                if ((q - p).Length > 1e-9) segments.Add((p, q));
            }
        }
        return Chain(segments);
    }

    /// <summary>The cut loops held to the view's window, as its edges are.</summary>
    private static List<Vec2[]> Held(List<Vec2[]> loops, (double Min, double Max)? span, (double Min, double Max)? rise) =>
        span is null && rise is null ? loops : [.. loops.Select(l => Polygon2.ClipBox(l, span?.Min ?? double.NegativeInfinity, rise?.Min ?? double.NegativeInfinity,
            span?.Max ?? double.PositiveInfinity, rise?.Max ?? double.PositiveInfinity, 0).ToArray()).Where(l => l.Length >= 3)];

    /// <summary>Segments joined end to end into loops.</summary>
    private static List<Vec2[]> Chain(List<(Vec2 A, Vec2 B)> segments)
    {
        static (long, long) Key(Vec2 p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
        var at = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < segments.Count; i++)
            foreach (var p in new[] { segments[i].A, segments[i].B })
            {
                if (!at.TryGetValue(Key(p), out var list)) at[Key(p)] = list = [];
                list.Add(i);
            }
        var used = new bool[segments.Count];
        var loops = new List<Vec2[]>();
        for (int start = 0; start < segments.Count; start++)
        {
            if (used[start]) continue;
            used[start] = true;
            var loop = new List<Vec2> { segments[start].A };
            var end = segments[start].B;
            while (Key(end) != Key(loop[0]))
            {
                var next = at[Key(end)].FirstOrDefault(i => !used[i], -1);
                if (next < 0) break;
                used[next] = true;
                loop.Add(end);
                end = Key(segments[next].A) == Key(end) ? segments[next].B : segments[next].A;
            }
            if (loop.Count >= 3) loops.Add([.. loop]);
        }
        return loops;
    }

    private static void Edges(Solid s, double[] d, ViewFrame frame, bool cut, double depth, bool hidden,
        (double Min, double Max)? span, (double Min, double Max)? rise, bool smooth, int owner, Result result)
    {
        var faces = new Dictionary<(int, int), List<Face>>();
        foreach (var face in s.Faces)
            foreach (var loop in face.Holes.Prepend(face.Outer))
                for (int i = 0; i < loop.Length; i++)
                {
                    int a = loop[i], b = loop[(i + 1) % loop.Length];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!faces.TryGetValue(key, out var list)) faces[key] = list = [];
                    list.Add(face);
                }
        foreach (var ((a, b), beside) in faces)
        {
            var front = beside.Any(f => Vec3.Dot(f.Normal, frame.Dir) < -1e-9);
            if (beside.Count == 2)
            {
                var turn = Vec3.Dot(beside[0].Normal, beside[1].Normal);
                // Faces in one plane meet along no edge; on a smooth surface, nor do faces turned a
                // little, unless one looks at the viewer and the other away (its outline).
                var outline = front && beside.Any(f => Vec3.Dot(f.Normal, frame.Dir) > 1e-9);
                if (turn > 1 - 1e-9 || (smooth && turn > SoftTurn && !outline)) continue;
            }
            if (!front && !hidden) continue;
            // The edge is kept between the plane (where it cuts) and the depth seen.
            double ta = 0, tb = 1, da = d[a], db = d[b];
            if (!Keep(da, db, cut ? 0 : double.NegativeInfinity, depth, ref ta, ref tb)) continue;
            Vec3 p = s.Vertices[a], q = s.Vertices[b];
            Vec2 pa = frame.Map(p + (q - p) * ta), pb = frame.Map(p + (q - p) * tb);
            if (span is { } sx && !Window(ref pa, ref pb, sx.Min, sx.Max, true)) continue;
            if (rise is { } ry && !Window(ref pa, ref pb, ry.Min, ry.Max, false)) continue;
            if ((pb - pa).Length < 1e-9) continue;
            (front ? result.Projection : result.Hidden).Add(new Edge(owner, pa, pb));
        }
    }

    /// <summary>Narrows [ta, tb] of a segment whose ends have values va, vb to where the value lies between lo and hi.</summary>
    private static bool Keep(double va, double vb, double lo, double hi, ref double ta, ref double tb)
    {
        foreach (var (bound, below) in new[] { (lo, true), (hi, false) })
        {
            if (double.IsInfinity(bound)) continue;
            double fa = below ? va - bound : bound - va, fb = below ? vb - bound : bound - vb;
            if (fa < -1e-9 && fb < -1e-9) return false;
            if (fa < -1e-9) ta = Math.Max(ta, fa / (fa - fb));
            else if (fb < -1e-9) tb = Math.Min(tb, fa / (fa - fb));
        }
        return tb - ta > 1e-12;
    }

    /// <summary>Clips a segment in view coordinates to a band across (x) or up (y).</summary>
    private static bool Window(ref Vec2 a, ref Vec2 b, double lo, double hi, bool across)
    {
        double ta = 0, tb = 1;
        if (!Keep(across ? a.X : a.Y, across ? b.X : b.Y, lo, hi, ref ta, ref tb)) return false;
        Vec2 p = a, q = b;
        (a, b) = (p + (q - p) * ta, p + (q - p) * tb);
        return true;
    }
}
