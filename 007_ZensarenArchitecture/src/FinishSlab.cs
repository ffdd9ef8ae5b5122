namespace Zensaren.Architecture;

/// <summary>The slab a finish stands on, by its material.</summary>
public sealed record FinishSlab(string Material);
