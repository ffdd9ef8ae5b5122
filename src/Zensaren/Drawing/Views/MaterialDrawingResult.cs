using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>What the materials make of a drawing: cut polygons to hide or fill, hatches, lines to
/// drop, and membranes.</summary>
public sealed record MaterialDrawingResult(IReadOnlySet<int> HidePolygons, IReadOnlyDictionary<int, string> Fills,
    IReadOnlyList<MaterialHatch> Hatches, IReadOnlySet<int> DropLines, List<(Vec2, Vec2)> Membranes);

/// <summary>A hatch over loops: its pattern, scale, pen, class, angle, origin and background fill.</summary>
public sealed record MaterialHatch(IReadOnlyList<Vec2[]> Loops, string Pattern, double Scale, int? Pen, string Class,
    double? Angle, Vec2? Origin, string? Fill = null);
