namespace Zensaren.Cost;

/// <summary>The part of a line's quantity that one element (and one part of it) brings.</summary>
public sealed record LineShare(string Element, string? Part, double Quantity);
