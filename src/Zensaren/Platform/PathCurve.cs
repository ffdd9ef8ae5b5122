using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A straight edge from A to B, or a circular arc over it: the rise is the arc's height over the
/// chord's middle, positive bulging to the left of A→B (the arc turns clockwise), negative to the
/// right, zero straight.
/// </summary>
public sealed record PathCurve(Vec2 A, Vec2 B, double Rise)
{
    /// <summary>An element's path: its start and end, and the rise of its arc (a wall's "arc", a
    /// member's "rise").</summary>
    public static PathCurve Of(Entity e) =>
        new(Args.PointOf(e.Attrs["start"]), Args.PointOf(e.Attrs["end"]), Json.Number(e.Attrs["arc"]) ?? Json.Number(e.Attrs["rise"]) ?? 0);

    public bool IsArc => Math.Abs(Rise) > 1e-9 && Chord > 1e-9;

    public double Chord => (B - A).Length;

    /// <summary>The angle the arc sweeps, between 0 and 2π.</summary>
    public double Sweep => IsArc ? 4 * Math.Atan(2 * Math.Abs(Rise) / Chord) : 0;

    public double Radius => IsArc ? (Chord * Chord / 4 + Rise * Rise) / (2 * Math.Abs(Rise)) : double.PositiveInfinity;

    /// <summary>The side the arc bulges to, at unit length.</summary>
    private Vec2 Bulge => ((B - A).Normalized().Perp) * Math.Sign(Rise);

    public Vec2 Centre => (A + B) * 0.5 + Bulge * (Math.Abs(Rise) - Radius);

    public double Length => IsArc ? Radius * Sweep : Chord;

    /// <summary>The area between the chord and the arc.</summary>
    public double SegmentArea => IsArc ? Radius * Radius / 2 * (Sweep - Math.Sin(Sweep)) : 0;

    /// <summary>The point a fraction t of the way along, from A at 0 to B at 1.</summary>
    public Vec2 PointAt(double t)
    {
        if (!IsArc) return A + (B - A) * t;
        Vec2 c = Centre;
        double start = Math.Atan2(A.Y - c.Y, A.X - c.X);
        // A bulge to the right turns counter-clockwise about the centre.
        double a = start + (Rise < 0 ? 1 : -1) * Sweep * t;
        return c + new Vec2(Math.Cos(a), Math.Sin(a)) * Radius;
    }

    /// <summary>The points of the edge, A first and B left out, an arc in steps of at most 7.5°.</summary>
    public IEnumerable<Vec2> Widened()
    {
        yield return A;
        if (!IsArc) yield break;
        int n = Math.Max(4, (int)Math.Ceiling(Sweep / (Math.PI / 24)));
        for (int k = 1; k < n; k++) yield return PointAt(k / (double)n);
    }
}
