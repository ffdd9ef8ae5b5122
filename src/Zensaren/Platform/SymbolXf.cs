using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>Where a laid symbol goes: its insertion point, its turn (radians) and one paper millimetre in view units.</summary>
public sealed record SymbolXf(Vec2 At, double Rad, double Unit)
{
    /// <summary>A stroke point (paper mm) in the view, before the turn.</summary>
    public Vec2 Flat((double X, double Y) p) => At + new Vec2(p.X, p.Y) * Unit;

    /// <summary>A stroke point (paper mm) in the view.</summary>
    public Vec2 Of((double X, double Y) p)
    {
        var v = Flat(p) - At;
        return At + new Vec2(v.X * Math.Cos(Rad) - v.Y * Math.Sin(Rad), v.X * Math.Sin(Rad) + v.Y * Math.Cos(Rad));
    }
}
