namespace Zensaren.Ifc;

/// <summary>One layer of a material layer set: its material's id, its thickness, and whether it is the core.</summary>
public sealed record MaterialLayer(string Material, double Thickness, bool Core);
