using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>Joins collinear segments that touch or overlap into one, so a line drawn in pieces
/// draws as one stroke.</summary>
public static class LineMerge
{
    public static List<(Vec2, Vec2)> Merge(List<(Vec2, Vec2)> segs, double tol)
    {
        var result = new List<(Vec2, Vec2)>();
        // Segments on one line share its direction (pointing to the right, or up) and its offset.
        var lines = new Dictionary<(long, long, long), List<(double From, double To, Vec2 D, Vec2 N, double Off)>>();
        foreach (var (a, b) in segs)
        {
            Vec2 d = b - a;
            if (d.Length < tol) { result.Add((a, b)); continue; }
            d = d.Normalized();
            if (d.X < -1e-12 || (Math.Abs(d.X) <= 1e-12 && d.Y < 0)) d = -d;
            Vec2 n = d.Perp;
            double off = Vec2.Dot(a, n);
            var key = ((long)Math.Round(d.X / 1e-9), (long)Math.Round(d.Y / 1e-9), (long)Math.Round(off / tol));
            double ta = Vec2.Dot(a, d), tb = Vec2.Dot(b, d);
            (lines.TryGetValue(key, out var l) ? l : lines[key] = []).Add((Math.Min(ta, tb), Math.Max(ta, tb), d, n, off));
        }
        foreach (var list in lines.Values)
        {
            list.Sort((x, y) => x.From.CompareTo(y.From));
            var cur = list[0];
            foreach (var s in list.Skip(1))
            {
                if (s.From <= cur.To + tol) { cur = cur with { To = Math.Max(cur.To, s.To) }; continue; }
                result.Add(Ends(cur));
                cur = s;
            }
            result.Add(Ends(cur));
        }
        return result;
    }

    private static (Vec2, Vec2) Ends((double From, double To, Vec2 D, Vec2 N, double Off) s) =>
        (s.D * s.From + s.N * s.Off, s.D * s.To + s.N * s.Off);
}
