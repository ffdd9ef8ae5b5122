namespace Zensaren.Platform;

/// <summary>A stretch of a layer of another material, in height: its material (id) and its height
/// from the bottom of the layer.</summary>
public sealed record LayerPart(string Material, double Height);
