namespace Zensaren.Analysis.Solver;

/// <summary>When a factorizer counts a pivot as zero.</summary>
internal static class Pivots
{
    /// <summary>A pivot that keeps less than this share of its diagonal has lost it to the
    /// equations before it: nothing stiffens that direction.</summary>
    public const double Floor = 1e-10;
}
