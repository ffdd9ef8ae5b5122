using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>Lines an element draws of itself rather than from its solids: as points in space (drawn
/// in any view that sees them) or as plan points (drawn in a plan), with the role they play and the
/// element's own look.</summary>
public sealed record DrawSymbol(IReadOnlyList<Vec3>? Points3, IReadOnlyList<Vec2> Points, bool Closed, string Role,
    string Element, string Class, LineLook? Own = null);
