namespace Zensaren.Analysis.Solver;

/// <summary>A bar's internal forces at one station x along it (kN, kN·m, local axes): N (tension
/// positive), V2, V3, T, M2, M3 (sagging positive about 3).</summary>
public sealed class Section(double x, double[] values)
{
    /// <summary>The components' names, the forces first.</summary>
    public static readonly string[] Names = ["N", "V2", "V3", "T", "M2", "M3"];

    public static int IndexOf(string name) => Array.IndexOf(Names, name);

    public double X { get; set; } = x;

    public double this[int i] => values[i];
}
