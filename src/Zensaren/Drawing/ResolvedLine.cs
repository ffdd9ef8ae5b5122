namespace Zensaren.Drawing;

/// <summary>How a line draws, where a style decides it: weight in paper mm, colour, dashes.</summary>
public sealed record ResolvedLine(double? WidthMm, string? Color, double[]? Dash);
