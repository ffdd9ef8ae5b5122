namespace Zensaren.Analysis.Solver;

/// <summary>The degrees a bar's ends leave free (local axes, six an end), and why.</summary>
public sealed record EndReleases(bool[] I, bool[] J, string Source);
