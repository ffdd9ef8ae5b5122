using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>The usable area of a plan hatch — the <paramref name="Outer"/> loop less whatever
/// part of that falls inside the <paramref name="Islands"/>.</summary>
public sealed record FreeRegion(IReadOnlyList<Vec2> Outer, IReadOnlyList<IReadOnlyList<Vec2>> Islands)
{
    /// <summary>Area of the outer loop less all islands, each taken unsigned.</summary>
    public double Area
    {
        get
        {
            // Abs makes the result independent of winding direction.
            var outer = Math.Abs(Polygon2.SignedArea(Outer));
            var inner = Islands.Sum(i => Math.Abs(Polygon2.SignedArea(i)));
            // Islands are not clipped to the outer loop, so overlapping or outlying islands can
            // drive this negative.
            return outer - inner;
        }
    }

    /// <summary>Area of the outer loop alone, islands not subtracted.</summary>
    public double GrossArea => Math.Abs(Polygon2.SignedArea(Outer));
}
