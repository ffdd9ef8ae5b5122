using Zensaren.Geometry;

namespace Zensaren.Ifc;

/// <summary>Where a door or a window stands: its origin and its axes in model coordinates, and whether it is
/// mirrored.</summary>
public sealed record JoineryPlacement(Vec3 Origin, Vec3 X, Vec3 Z, bool Mirrored);
