using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>A view's line-work: cut polygons, lines by role, fills and texts, in view coordinates.</summary>
public sealed record ViewDrawing(IReadOnlyList<DPolygon> Cuts, List<DLine> Lines, List<DFill>? Fills, List<DText>? Texts, object? Symbols)
{
    /// <summary>The box around all there is, or null for an empty drawing.</summary>
    public (Vec2 Lo, Vec2 Hi)? Bounds
    {
        get
        {
            var pts = Cuts.SelectMany(c => c.Loops.SelectMany(l => l))
                .Concat(Lines.SelectMany(l => new[] { l.A, l.B }))
                .Concat((Fills ?? []).SelectMany(f => f.Loops.SelectMany(l => l)))
                .Concat((Texts ?? []).Select(t => t.At)).ToList();
            if (pts.Count == 0) return null;
            return (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)), new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
        }
    }
}

/// <summary>A cut polygon of an element's part.</summary>
public sealed record DPolygon(IReadOnlyList<Vec2[]> Loops, string Element, string Class, string? Key, string? Material);

/// <summary>A filled region of an element.</summary>
public sealed record DFill(IReadOnlyList<Vec2[]> Loops, string Element, string Class, string? Color);

/// <summary>A line of the drawing: its role (cut, seen, hidden, overhead, beyond), its element, and
/// the style given to it and the element's own.</summary>
public sealed record DLine(Vec2 A, Vec2 B, string Role, string Element, string Class, LineLook? Style = null, LineLook? Own = null);

/// <summary>How a line asks to look: a pen number, a colour, a line type.</summary>
public sealed record LineLook(int? Pen, string? Color, string? Pattern)
{
    public bool Empty => Pen is null && Color is null && Pattern is null;
}

/// <summary>A text of the drawing, its height in model metres.</summary>
public sealed record DText(Vec2 At, string Text, double? Height, double Angle, string Element, string Class, string? Color);
