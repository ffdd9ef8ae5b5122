using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A stretch of a polyline: its points.</summary>
public sealed record PolySlice(IReadOnlyList<Vec2> Points);
