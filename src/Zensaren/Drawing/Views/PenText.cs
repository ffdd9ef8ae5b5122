using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>A text on the drawing: where it stands, its height in paper mm, its angle in degrees,
/// how it anchors (start, middle, end) and sits (top, middle, bottom), and its face.</summary>
public sealed class PenText(Vec2 at, string text, double height, double angle = 0, string anchor = "start",
    string baseline = "bottom", bool bold = false, string? font = "sans", bool italic = false)
{
    public Vec2 At { get; } = at;
    public string Text { get; } = text;
    public double Height { get; } = height;
    public double Angle { get; } = angle;
    public string Anchor { get; } = anchor;
    public string Baseline { get; } = baseline;
    public bool Bold { get; } = bold;
    public string Font { get; } = font ?? "sans";
    public bool Italic { get; } = italic;
}
