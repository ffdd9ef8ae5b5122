using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>A body drawn flat in a section or an elevation (a tree): its shape, the element and class
/// it belongs to, its own look and its fill.</summary>
public sealed record DrawSilhouette(DrawSilhouette.Outline Shape, string Element, string Class, LineLook? Own = null, string? Fill = null)
{
    /// <summary>One stroke of a profile, in metres about the anchor.</summary>
    public sealed record Stroke(IReadOnlyList<Vec2> Points, bool Closed);

    /// <summary>Where the shape stands, its side and front profiles, whether it faces every way
    /// alike, and else the plan axis it is turned to.</summary>
    public sealed record Outline(Vec3 At, IReadOnlyList<Stroke> Side, IReadOnlyList<Stroke> Front, bool Facing, Vec2? Axis);
}
