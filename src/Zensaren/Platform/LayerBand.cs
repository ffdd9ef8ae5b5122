namespace Zensaren.Platform;

/// <summary>One layer laid out on an element: from and to across its axis.</summary>
public sealed record LayerBand(int Index, double From, double To, bool Core, string? Material, string Name);
