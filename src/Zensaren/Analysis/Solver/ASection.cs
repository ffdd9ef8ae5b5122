namespace Zensaren.Analysis.Solver;

/// <summary>A bar's section: its name and the member's own cross-section.</summary>
public sealed record ASection(string Name, Zensaren.Platform.Section Shape);
