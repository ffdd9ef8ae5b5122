namespace Zensaren.Drafting;

/// <summary>The element a dimension's point is held on: the point follows it when it moves.</summary>
public sealed record StationRef(string Element);
