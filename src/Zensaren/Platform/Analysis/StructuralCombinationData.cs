namespace Zensaren.Platform.Analysis;

/// <summary>A load combination as the platform keeps it: its key, kind, name and each case's factor.</summary>
public sealed record StructuralCombinationData(string Key, string Kind, string Name, IReadOnlyList<(string CaseId, double Factor)> Factors);
