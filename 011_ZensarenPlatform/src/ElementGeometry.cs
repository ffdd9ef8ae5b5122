using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>An element's bodies, made from its attributes by its class's geometry; its plan lines;
/// its insertion points; and the notes on what could not be built.</summary>
public sealed record ElementGeometry(IReadOnlyList<GeometryPart> Parts, IReadOnlyList<PlanItem>? Plan = null,
    IReadOnlyList<Vec2>? Points = null, IReadOnlyList<string>? Diagnostics = null);

/// <summary>One body of an element, with its colour and material.</summary>
public sealed record GeometryPart(string Name, string Color, Solid Solid, string? Material, string Key, string? TypeId = null, string? PropertySet = null)
{
    /// <summary>The part's own properties, under its property set.</summary>
    public IReadOnlyList<(string Name, string Value)>? Properties { get; init; }
}

/// <summary>A line an element draws in plan of itself: its kind (contour, heavy, cut, ...), whether it
/// closes, and its points.</summary>
public sealed record PlanItem(string Kind, bool Closed, IReadOnlyList<Vec2> Points, int? Pen = null, int? Order = null, string? SurfaceLayer = null);
