using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>A label a distribution asks for in a view: the mark it is drawn into, the element and kind it labels,
/// its style and text, its mark number and layer, the bars' drawn lines and dots, their direction, and where a
/// user placed it.</summary>
public sealed record LabelRequest(ViewMark Mark, string ElementId, string Kind, LabelStyle Style, string Note, int MarkNumber,
    string Layer, List<(Vec2 A, Vec2 B)> Ends, List<Vec2> Dots, double? Along, LabelPlace? Placed);
