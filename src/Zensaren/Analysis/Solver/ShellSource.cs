namespace Zensaren.Analysis.Solver;

/// <summary>The element a panel stands for: its kind (slab, wall), id, material and thickness.</summary>
public sealed record ShellSource(string Kind, string SourceId, string? MaterialId, double Thickness, string Name = "");
