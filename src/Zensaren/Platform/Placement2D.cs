using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// A rigid placement in plan, as a move, a turn or a mirror gives it: where each point goes, the
/// turn (radians, anticlockwise), whether it mirrors and about which axis (radians), and the lift
/// it gives in height.
/// </summary>
public sealed record Placement2D(Func<Vec2, Vec2> Point, double Turn, bool Mirrored, double Axis, double Rise)
{
    /// <summary>A mirror about the line at <paramref name="axis"/> through <paramref name="about"/>
    /// (when asked), then a turn about that point, then a shift.</summary>
    public static Placement2D Of(Vec2 by, double turn, Vec2 about, bool mirrored, double axis, double rise = 0)
    {
        double c = Math.Cos(turn), s = Math.Sin(turn), c2 = Math.Cos(2 * axis), s2 = Math.Sin(2 * axis);
        return new(p =>
        {
            var q = p - about;
            if (mirrored) q = new Vec2(q.X * c2 + q.Y * s2, q.X * s2 - q.Y * c2);
            return about + new Vec2(q.X * c - q.Y * s, q.X * s + q.Y * c) + by;
        }, turn, mirrored, axis, rise);
    }

    /// <summary>A direction carried: turned and mirrored, never shifted.</summary>
    public Vec2 Dir(Vec2 v) => Point(v) - Point(default);

    /// <summary>An angle (radians) carried: reflected about the axis when mirrored, then turned.</summary>
    public double Angle(double a) => (Mirrored ? 2 * Axis - a : a) + Turn;
}
