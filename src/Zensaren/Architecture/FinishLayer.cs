namespace Zensaren.Architecture;

/// <summary>One layer of a finish: its material and thickness and, on walls, the parts it is laid in from
/// the floor up (a tiled dado, say); above the parts the layer's own material runs on.</summary>
public sealed record FinishLayer(string Material, double Thickness, IReadOnlyList<FinishPart>? Parts = null);
