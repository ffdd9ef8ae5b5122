using Zensaren.Geometry;

namespace Zensaren.Structure;

/// <summary>A plan point raised to a height. Structure's own until the geometry core's Vec2 has it (an
/// instance member of that name then wins, and this one goes).</summary>
public static class PlanPoints
{
    public static Vec3 At(this Vec2 p, double z) => new(p.X, p.Y, z);
}
