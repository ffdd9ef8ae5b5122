namespace Zensaren.Analysis.Solver;

/// <summary>A shell's stress resultants at a point: nx, ny, nxy (kN/m), mx, my, mxy (kN·m/m),
/// vx, vy (kN/m), by index 0 to 7.</summary>
public readonly struct ShellForces
{
    private readonly double[]? _v;

    public ShellForces(double[] values) => _v = values;

    public double this[int i] => _v is null ? 0d : _v[i];

    public static ShellForces operator +(ShellForces a, ShellForces b)
    {
        var v = new double[8];
        for (int i = 0; i < 8; i++) v[i] = a[i] + b[i];
        return new ShellForces(v);
    }

    public static ShellForces operator *(ShellForces a, double k)
    {
        var v = new double[8];
        for (int i = 0; i < 8; i++) v[i] = a[i] * k;
        return new ShellForces(v);
    }
}
