namespace Zensaren.Structure;

/// <summary>One step of a pad footing, the lowest first: its length along the pad's turn, its width and height.</summary>
public sealed record PadStep(double Length, double Width, double Height);
