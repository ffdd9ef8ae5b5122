using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>A winding stair's steps round a centre: the walk line's radius, the steps and the angle each
/// turns, from <see cref="Start"/>.</summary>
public sealed record StairArc(Vec2 Centre, double Walk, int Steps, double Step, double Start)
{
    public double Angle(int i) => Start + i * Step;

    public Vec2 At(double angle, double radius) => Centre + new Vec2(Math.Cos(angle), Math.Sin(angle)) * radius;
}
