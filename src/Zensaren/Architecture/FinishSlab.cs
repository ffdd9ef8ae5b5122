namespace Zensaren.Architecture;

/// <summary>The slab a finish stands on, by its material and thickness.</summary>
public sealed record FinishSlab(string Material, double Thickness = 0.2);
