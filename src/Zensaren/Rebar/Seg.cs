using Zensaren.Geometry;

namespace Zensaren.Rebar;

/// <summary>A piece of a bar's centreline in its own plane: a straight line or an arc.</summary>
public abstract record Seg;

/// <summary>A straight piece from A to B.</summary>
public sealed record SegLine(Vec2 A, Vec2 B) : Seg;

/// <summary>An arc about its centre, from the start angle through the sweep (radians, counter-clockwise positive).</summary>
public sealed record SegArc(Vec2 Centre, double Radius, double Start, double Sweep) : Seg
{
    /// <summary>The point a fraction t of the way along.</summary>
    public Vec2 At(double t) => Centre + new Vec2(Math.Cos(Start + Sweep * t), Math.Sin(Start + Sweep * t)) * Radius;
}
