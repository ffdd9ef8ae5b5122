using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>One stroke of a hatch.</summary>
public readonly record struct HatchSegment(Vec2 A, Vec2 B);
