namespace Zensaren.Drawing;

/// <summary>How a category of elements draws in a view, where the view sets it: its fill, whether it
/// hides, the hatch of its cuts, its line colour and weight.</summary>
public sealed record CategoryGraphics(string? FillColor, bool Hidden, string? CutHatch, string? LineColor, string? LineWeight);
