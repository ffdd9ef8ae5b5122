using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>How a hatch is laid: the pattern's scale (model units per pattern unit), an extra angle
/// in degrees, where its origin sits, and the most strokes it may make.</summary>
public sealed record HatchOptions(double Scale, double? Angle, Vec2? Origin, int MaxSegments);
