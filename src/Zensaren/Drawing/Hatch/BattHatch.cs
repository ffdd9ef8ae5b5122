using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>The <c>BATT</c> insulation pattern: a wave running along the loop's long way, returned
/// as straight segments sampled along the wave and clipped to one or more loops.</summary>
public static class BattHatch
{
    public const string Name = "BATT";

    public static readonly HatchPattern Pattern = new(Name,
        "Batt insulation, the looped line along the layer", Array.Empty<HatchLineFamily>());

    public static bool Is(HatchPattern p) => p != null && p.Name.Equals(Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The wave as segments inside the loops. Loops narrower than
    /// <paramref name="minWidth"/> are skipped, and at most <paramref name="maxSegments"/>
    /// segments come out.</summary>
    public static List<HatchSegment> Segments(IReadOnlyList<IReadOnlyList<Vec2>> loops, double minWidth = 0,
        int maxSegments = 200_000)
    {
        var result = new List<HatchSegment>();
        foreach (var loop in loops)
        {
            var pts = Clean(loop);
            // Degenerate loops of fewer than three points or zero area are skipped.
            if (pts.Count < 3 || Math.Abs(Polygon2.SignedArea(pts)) < 1e-12) continue;
            // Holes and islands inside another loop get no wave of their own; the enclosing loop's
            // wave is clipped against them.
            if (loops.Any(o => !ReferenceEquals(o, loop) && Polygon2.Contains(o, pts[0]))) continue;
            // Own axes — along the longest side, up through the channel — so the strip measures the
            // loop's real width rather than the band of it spanning the bounding box.
            Vec2 origin; Vec2 dir = default;
            var best = 0.0;
            for (var i = 0; i < pts.Count; i++)
            {
                var e = pts[(i + 1) % pts.Count] - pts[i];
                if (e.Length > best) { best = e.Length; dir = e; }
            }
            if (best <= 0) continue;
            dir = dir.Normalized();
            var nrm = new Vec2(-dir.Y, dir.X);
            double f1 = double.MaxValue, f2 = double.MinValue, s1 = double.MaxValue, s2 = double.MinValue;
            foreach (var p in pts)
            {
                double along = Vec2.Dot(p, dir), across = Vec2.Dot(p, nrm);
                f1 = Math.Min(f1, along); f2 = Math.Max(f2, along);
                s1 = Math.Min(s1, across); s2 = Math.Max(s2, across);
            }
            var h = (s2 - s1) / 2;
            if (2 * h < minWidth || h <= 0) continue;
            // When the extent along the longest edge is smaller than the width across it, the axes
            // are swapped so the wave runs the long way.
            if (f2 - f1 < s2 - s1)                       // a thin loop hatches along its long way
            {
                (dir, nrm) = (nrm, dir * -1);
                (f1, f2, s1, s2) = (s1, s2, -f2, -f1);
                h = (s2 - s1) / 2;
            }
            var middle = (s1 + s2) / 2;
            origin = dir * f1 + nrm * middle;
            // The wave: h·cos(d) across the channel, k·d less amp·sin(2d) along it, starting 2h
            // before the loop's near end.
            var k = 0.45 * h;                  // along-distance per radian
            var amp = 0.7 * h;
            // The wave starts 2h before the near end and the sweep runs 4h past it, so both ends
            // of the loop are covered before clipping.
            var max = (f2 - f1 + 4 * h) / k;   // past the loop's far end; samples outside are cut
            const double step = Math.PI / 24;  // 7.5°
            // The sin(2d) term pulls the along position back and forth, which makes the wave loop
            // over itself.
            Vec2 At(double d) => origin + dir * (k * d - amp * Math.Sin(2 * d) - 2 * h) + nrm * (h * Math.Cos(d));
            // Insideness is tested against all loops, so islands of other loops also cut this
            // wave.
            var pos = At(0); var inn = Inside(loops, pos);
            for (var d = step; d <= max && result.Count < maxSegments; d += step)
            {
                var next = At(d); var nin = Inside(loops, next);
                if (inn && nin) result.Add(new HatchSegment(pos, next));
                else if (inn != nin)
                {
                    // Crossing the boundary: bisect to the in/out edge.
                    var a = pos; var b = next; var aIn = inn;
                    // Twelve halvings narrow the crossing to 1/4096 of a step.
                    for (var it = 0; it < 12; it++)
                    {
                        var m = new Vec2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                        if (Inside(loops, m) == aIn) a = m; else b = m;
                    }
                    result.Add(inn ? new HatchSegment(pos, a) : new HatchSegment(b, next));
                }
                pos = next; inn = nin;
            }
        }
        return result;
    }

    private static bool Inside(IReadOnlyList<IReadOnlyList<Vec2>> loops, Vec2 p) =>
        loops.Count(l => Polygon2.Contains(l, p)) % 2 == 1;

    private static List<Vec2> Clean(IReadOnlyList<Vec2> pts)
    {
        var outp = new List<Vec2>();
        foreach (var p in pts)
            if (outp.Count == 0 || (outp[^1] - p).Length > 1e-9) outp.Add(p);
        // A closing point that repeats the first point is dropped.
        if (outp.Count > 1 && (outp[0] - outp[^1]).Length <= 1e-9) outp.RemoveAt(outp.Count - 1);
        for (var i = 0; i < outp.Count && outp.Count > 3; i++)
        {
            var a = outp[(i + outp.Count - 1) % outp.Count];
            var m = outp[i];
            var d = outp[(i + 1) % outp.Count] - a;
            var t = m - a;
            // Removes middle points that lie within 1e-7 of the line joining their neighbours, so
            // a collinear split cannot be chosen as the longest edge.
            if (d.Length > 1e-9 && Math.Abs(d.X * t.Y - d.Y * t.X) / d.Length <= 1e-7)
            {
                outp.RemoveAt(i); i--;
            }
        }
        return outp;
    }
}
