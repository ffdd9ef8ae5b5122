using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>Everything a view draws with one stroke or fill: its layer, colour, weight in paper mm,
/// fill and dashes, and the loops, segments, texts and images drawn with it.</summary>
public sealed class Pen(string Layer, string? Stroke, double Width, string? Fill = null, double[]? Dash = null)
{
    public string Layer { get; } = Layer;
    public string? Stroke { get; } = Stroke;
    public double Width { get; } = Width;
    public string? Fill { get; } = Fill;
    public double[]? Dash { get; } = Dash;
    public List<IReadOnlyList<Vec2>> Loops { get; } = [];
    public List<(Vec2 A, Vec2 B)> Segments { get; } = [];
    public List<PenText> Texts { get; } = [];
    public List<PenImage> Images { get; } = [];
    /// <summary>The box, in paper mm, that the pen's images are clipped to; none clips nothing.</summary>
    public (double X0, double Y0, double X1, double Y1)? Clip { get; init; }
}
