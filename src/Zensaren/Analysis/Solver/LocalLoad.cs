namespace Zensaren.Analysis.Solver;

/// <summary>A span load in the bar's own axes: uniform from A to B (kN/m), or a force at A when
/// <see cref="Concentrated"/>; W1 along the bar, W2 and W3 across it.</summary>
public sealed record LocalLoad(double A, double B, double W1, double W2, double W3, bool Concentrated)
{
    public LocalLoad Scaled(double f) => this with { W1 = W1 * f, W2 = W2 * f, W3 = W3 * f };

    /// <summary>The force of the load on [0, x] along each axis, and its moment about the cut
    /// at x: Σ w·(s − x).</summary>
    public (double F1, double F2, double F3, double S2, double S3) UpTo(double x)
    {
        if (Concentrated)
            return A < x ? (W1, W2, W3, W2 * (A - x), W3 * (A - x)) : default;
        double end = Math.Min(B, x);
        if (end <= A) return default;
        double length = end - A;
        // ∫ (s − x) ds over [A, end]
        double arm = (end * end - A * A) / 2 - x * length;
        return (W1 * length, W2 * length, W3 * length, W2 * arm, W3 * arm);
    }
}
