namespace Zensaren.Analysis.Solver;

/// <summary>A bar the analysis cannot take, and why.</summary>
public sealed record RefusedBar(AFrame Frame, string Reason);
