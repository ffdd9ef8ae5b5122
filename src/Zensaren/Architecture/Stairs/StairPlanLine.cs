using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>A line of a stair's plan symbol, in the stair's plan; <see cref="Above"/> where it lies above the cut.</summary>
public sealed record StairPlanLine(IReadOnlyList<Vec2> Points, bool Closed, bool Above);
