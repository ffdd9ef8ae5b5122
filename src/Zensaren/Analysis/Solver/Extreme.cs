namespace Zensaren.Analysis.Solver;

/// <summary>A component's greatest and least values along a bar, and where they stand.</summary>
public record struct Extreme(double Max, double XMax, double Min, double XMin);
