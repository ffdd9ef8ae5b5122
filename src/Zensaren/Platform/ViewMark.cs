using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>What a module draws of its own in a view, in view coordinates (paper sizes times
/// <see cref="ViewContext.Mm"/>): lines, fills, texts, pictures, and the points offered for snapping.
/// Under marks draw beneath the model's cuts.</summary>
public sealed class ViewMark(string? element = null)
{
    public string? Element { get; } = element;
    public bool Under { get; init; }
    public List<(Vec2 A, Vec2 B, string Layer, double Width, string Color, double[]? Dash)> Lines { get; } = [];
    public List<(IReadOnlyList<IReadOnlyList<Vec2>> Rings, string Color)> Fills { get; } = [];
    public List<(PenText Text, string Color)> Texts { get; } = [];
    public List<PenImage> Images { get; } = [];
    public List<Vec2> Snaps { get; } = [];
    /// <summary>What picks the mark (its rings, and whether their inside picks it too), its edges, and
    /// what the viewer needs to edit it (the ends of a section line, a marker's place).</summary>
    public (Vec2[][] Rings, bool Filled)? Hit { get; set; }
    public List<(Vec2 A, Vec2 B)> Edges { get; } = [];
    public JsonObject? Data { get; set; }

    public ViewMark Line(Vec2 a, Vec2 b, string layer, double width, string color = "#000000", double[]? dash = null)
    {
        Lines.Add((a, b, layer, width, color, dash));
        return this;
    }

    public ViewMark Polyline(IReadOnlyList<Vec2> pts, bool closed, string layer, double width, string color = "#000000", double[]? dash = null)
    {
        for (int i = 0; i + 1 < pts.Count; i++) Line(pts[i], pts[i + 1], layer, width, color, dash);
        if (closed && pts.Count > 2) Line(pts[^1], pts[0], layer, width, color, dash);
        return this;
    }

    public ViewMark Text(PenText text, string color)
    {
        Texts.Add((text, color));
        return this;
    }

    /// <summary>A circle as a ring of points.</summary>
    public static Vec2[] Circle(Vec2 c, double r, int n = 24) =>
        [.. Enumerable.Range(0, n).Select(i => c + new Vec2(Math.Cos(2 * Math.PI * i / n), Math.Sin(2 * Math.PI * i / n)) * r)];
}
