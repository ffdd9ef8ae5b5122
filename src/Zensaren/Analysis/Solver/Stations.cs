namespace Zensaren.Analysis.Solver;

/// <summary>A solved bar read along its length: its forces, where its diagrams break, their
/// extremes, and its displaced axis.</summary>
public static class Stations
{
    public static Section At(FrameElement e, ElementResult r, double x) =>
        new(x, e.Internal(r.Ends, r.Loads, Math.Clamp(x, 0, e.L)));

    /// <summary>Where a diagram jumps or kinks inside the bar: a force's place, a partial load's ends.</summary>
    public static IEnumerable<double> Breaks(FrameElement e, ElementResult r) =>
        r.Loads.SelectMany(q => q.Concentrated ? [q.A] : new[] { q.A, q.B })
            .Where(x => x > 1e-9 && x < e.L - 1e-9).Distinct().Order();

    /// <summary>Each component's extremes: at the ends, either side of each break, at forty
    /// stations, and where a shear crosses zero (a moment's peak).</summary>
    public static Extreme[] Extremes(FrameElement e, ElementResult r)
    {
        double l = e.L;
        var xs = Enumerable.Range(0, 41).Select(i => l * i / 40).ToList();
        var breaks = Breaks(e, r).ToList();
        foreach (var b in breaks) { xs.Add(Math.Max(0, b - 1e-9)); xs.Add(Math.Min(l, b + 1e-9)); }
        var pieces = new List<double> { 0 };
        pieces.AddRange(breaks);
        pieces.Add(l);
        for (int p = 0; p + 1 < pieces.Count; p++)
        {
            double a = pieces[p] + 1e-9, b = pieces[p + 1] - 1e-9;
            if (b <= a) continue;
            var fa = At(e, r, a);
            var fb = At(e, r, b);
            // Between breaks a shear is linear: its zero is found by proportion.
            foreach (int v in new[] { 1, 2 })
                if (fa[v] * fb[v] < 0) xs.Add(a + (b - a) * fa[v] / (fa[v] - fb[v]));
        }
        var all = new Extreme[6];
        for (int d = 0; d < 6; d++) all[d] = new(double.NegativeInfinity, 0, double.PositiveInfinity, 0);
        foreach (var x in xs.Distinct().Order())
        {
            var s = At(e, r, x);
            for (int d = 0; d < 6; d++)
            {
                if (s[d] > all[d].Max) { all[d].Max = s[d]; all[d].XMax = x; }
                if (s[d] < all[d].Min) { all[d].Min = s[d]; all[d].XMin = x; }
            }
        }
        return all;
    }

    /// <summary>The displacement of the bar's axis at x, in its local axes.</summary>
    public static (double X, double Y, double Z) Deflection(FrameElement e, ElementResult r, double x)
    {
        var u = e.Walk(r.Ends[..6], r.ULocal[..6], r.Loads, Math.Clamp(x, 0, e.L));
        return (u[0], u[1], u[2]);
    }
}
