using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>An element's bodies, made from its attributes by its class's geometry; its plan lines;
/// its insertion points; and the notes on what could not be built.</summary>
public sealed record ElementGeometry(IReadOnlyList<GeometryPart> Parts, IReadOnlyList<PlanItem>? Plan = null,
    IReadOnlyList<Vec3>? Points = null, IReadOnlyList<string>? Diagnostics = null)
{
    /// <summary>Whether the bodies took a section's real shape, being asked for finely.</summary>
    public bool FineShape { get; init; }

    /// <summary>Where the element is drawn from a body shared with others (a unit placed many times).</summary>
    public GeometryInstance? Instance { get; init; }
}

/// <summary>An element drawn from a shared body: the body's key, its parts, and where the element puts it.</summary>
public sealed record GeometryInstance(string Body, IReadOnlyList<GeometryPart> Parts, Vec3? Local);

/// <summary>One body of an element, with its colour and material.</summary>
public sealed record GeometryPart(string Name, string Color, Solid Solid, string? Material, string Key, string? TypeId = null, string? PropertySet = null)
{
    /// <summary>The part's own properties, under its property set.</summary>
    public IReadOnlyList<(string Name, string Value)>? Properties { get; init; }

    /// <summary>The unit the part repeats, and where each of its copies stands.</summary>
    public string? Unit { get; init; }
    public IReadOnlyList<Vec3>? Instances { get; init; }
}

/// <summary>A line an element draws in plan of itself: its kind (contour, heavy, cut, ...), whether it
/// closes, its points, and the two numbers a drawing may order it by.</summary>
public sealed record PlanItem(string Kind, bool Closed, IReadOnlyList<Vec2> Points, int? From = null, int? To = null, string? SurfaceLayer = null);
