namespace Zensaren.Analysis.Solver;

/// <summary>A bar's result in its own axes: its ends' displacements (12), the forces its nodes put
/// on its ends (12), and the span loads it carries.</summary>
public sealed class ElementResult(double[] local, double[] ends, List<LocalLoad> loads)
{
    public double[] ULocal { get; } = local;
    public double[] Ends { get; } = ends;
    public List<LocalLoad> Loads { get; } = loads;

    /// <summary>The results summed by their factors: everything is linear in the loads.</summary>
    public static ElementResult Combine(IEnumerable<(ElementResult Result, double Factor)> terms)
    {
        var u = new double[12];
        var f = new double[12];
        var loads = new List<LocalLoad>();
        foreach (var (r, k) in terms)
        {
            for (int i = 0; i < 12; i++) { u[i] += r.ULocal[i] * k; f[i] += r.Ends[i] * k; }
            loads.AddRange(r.Loads.Select(l => l.Scaled(k)));
        }
        return new ElementResult(u, f, loads);
    }
}
