namespace Zensaren.Architecture;

/// <summary>A band of a wall finish's layer from where the last one ended: its material, height and, where
/// it differs from the layer's, its thickness.</summary>
public sealed record FinishPart(string Material, double Height, double? Thickness = null);
