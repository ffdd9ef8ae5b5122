using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>A load on a bar's span, in global directions: uniform from A to B along the bar
/// (kN/m), or one force at A when <see cref="Concentrated"/> (kN).</summary>
public sealed record SpanLoad(double A, double B, Vec3 W, bool Concentrated = false)
{
    public static SpanLoad Uniform(double a, double b, Vec3 w) => new(Math.Min(a, b), Math.Max(a, b), w);

    public static SpanLoad Point(double at, Vec3 force) => new(at, at, force, true);

    /// <summary>The load's resultant force.</summary>
    public Vec3 Total => Concentrated ? W : W * (B - A);
}
