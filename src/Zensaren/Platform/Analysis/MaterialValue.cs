namespace Zensaren.Platform.Analysis;

/// <summary>One value of a structural material (IFC units) and where it comes from.</summary>
public sealed record MaterialValue(double Value, string Source);
