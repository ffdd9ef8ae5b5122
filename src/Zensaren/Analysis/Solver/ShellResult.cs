namespace Zensaren.Analysis.Solver;

/// <summary>A shell element's result: its nodes' displacements in its own plane's axes, its mean
/// resultants (at the centre) and those at its corners.</summary>
public sealed class ShellResult(double[] local, ShellForces mean, ShellForces[] points)
{
    public double[] Local { get; } = local;
    public ShellForces Centre { get; } = mean;
    public ShellForces[] Points { get; } = points;

    public static ShellResult Combine(IEnumerable<(ShellResult Result, double Factor)> terms)
    {
        double[]? u = null;
        ShellForces centre = default;
        ShellForces[]? points = null;
        foreach (var (r, k) in terms)
        {
            u ??= new double[r.Local.Length];
            points ??= new ShellForces[r.Points.Length];
            for (int i = 0; i < u.Length; i++) u[i] += r.Local[i] * k;
            centre += r.Centre * k;
            for (int i = 0; i < points.Length; i++) points[i] += r.Points[i] * k;
        }
        return new ShellResult(u ?? [], centre, points ?? []);
    }
}
