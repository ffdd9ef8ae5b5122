namespace Zensaren.Analysis.Solver;

/// <summary>The member a bar stands for: its name, id and kind (column, beam), its material, and its section.</summary>
public sealed record FrameSource(string Name, string SourceId, string Kind, string? MaterialId, bool Mirrored, ASection Section);
