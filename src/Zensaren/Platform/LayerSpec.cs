namespace Zensaren.Platform;

/// <summary>A layer a type is made of, as a command gives it: its material's name, its thickness, and
/// whether it is the core.</summary>
public sealed record LayerSpec(string Material, double Thickness, bool Core = false);
