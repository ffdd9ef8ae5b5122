using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>A hatch pattern laid over loops (even-odd: a loop inside another is a hole): each line
/// family's lines cut to the inside, and dashed as the family says.</summary>
public static class HatchFill
{
    /// <summary>The strokes, and whether the cap on their number cut the hatch short.</summary>
    public static (List<HatchSegment> lines, bool capped) Segments(IReadOnlyList<IReadOnlyList<Vec2>> loops, HatchPattern pattern, HatchOptions o)
    {
        var result = new List<HatchSegment>();
        double scale = o.Scale > 0 ? o.Scale : 1;
        var edges = loops.Where(l => l.Count >= 3).SelectMany(l => l.Select((p, i) => (A: p, B: l[(i + 1) % l.Count]))).ToList();
        if (edges.Count == 0) return (result, false);
        Vec2 anchor = o.Origin ?? default;
        foreach (var f in pattern.Families)
        {
            double a = (f.AngleDeg + (o.Angle ?? 0)) * Math.PI / 180;
            var d = new Vec2(Math.Cos(a), Math.Sin(a));
            var n = d.Perp;
            double turn = (o.Angle ?? 0) * Math.PI / 180;
            Vec2 origin = anchor + Rotate(f.Origin, turn) * scale;
            // Successive lines move by (DeltaX along, DeltaY across) in the family's own frame.
            double dy = f.DeltaY * scale, dx = f.DeltaX * scale;
            if (Math.Abs(dy) < 1e-12) continue;
            double lo = edges.Min(e => Vec2.Dot(e.A - origin, n)), hi = edges.Max(e => Vec2.Dot(e.A - origin, n));
            long k0 = (long)Math.Floor(Math.Min(lo / dy, hi / dy)), k1 = (long)Math.Ceiling(Math.Max(lo / dy, hi / dy));
            if (k1 - k0 > 200000) return (result, true);
            var dashes = f.Dashes.Select(x => x * scale).ToArray();
            double period = dashes.Sum(Math.Abs);
            for (long k = k0; k <= k1; k++)
            {
                Vec2 p0 = origin + n * (k * dy) + d * (k * dx);
                var ts = new List<double>();
                foreach (var (A, B) in edges)
                {
                    double sa = Vec2.Dot(A - p0, n), sb = Vec2.Dot(B - p0, n);
                    if ((sa < 0) == (sb < 0)) continue;
                    Vec2 x = A + (B - A) * (sa / (sa - sb));
                    ts.Add(Vec2.Dot(x - p0, d));
                }
                ts.Sort();
                for (int i = 0; i + 1 < ts.Count; i += 2)
                {
                    if (dashes.Length == 0 || period < 1e-12) result.Add(new(p0 + d * ts[i], p0 + d * ts[i + 1]));
                    else Dash(result, p0, d, ts[i], ts[i + 1], dashes, period);
                    if (result.Count >= o.MaxSegments) { result.RemoveRange(o.MaxSegments, result.Count - o.MaxSegments); return (result, true); }
                }
            }
        }
        return (result, false);
    }

    private static void Dash(List<HatchSegment> into, Vec2 p0, Vec2 d, double from, double to, double[] dashes, double period)
    {
        double t = Math.Floor(from / period) * period;
        for (int guard = 0; t < to && guard < 1_000_000; guard++)
            foreach (double x in dashes)
            {
                double len = Math.Abs(x);
                double a = Math.Max(t, from), b = Math.Min(t + len, to);
                // A zero-length dash is a dot: drawn as a stroke of no length where it falls inside.
                if (x >= 0 && b >= a && (len > 0 || (t >= from && t <= to))) into.Add(new(p0 + d * a, p0 + d * b));
                t += len;
                if (t >= to) return;
            }
    }

    private static Vec2 Rotate(Vec2 v, double a) => new(v.X * Math.Cos(a) - v.Y * Math.Sin(a), v.X * Math.Sin(a) + v.Y * Math.Cos(a));
}
