using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>One flight of a stair in the stair's own plan: its walk line starts at <see cref="Start"/> (the
/// middle of its first riser) and climbs along <see cref="Dir"/>, <see cref="Left"/> to its left, from the
/// level <see cref="Z0"/> over the stair's foot.</summary>
public sealed record Flight(Vec2 Start, Vec2 Dir, Vec2 Left, int Risers, double Z0);
