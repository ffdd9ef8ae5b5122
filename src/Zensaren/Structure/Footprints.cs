using Zensaren.Geometry;

namespace Zensaren.Structure;

/// <summary>What an imported body's footprint reads as: a rectangle, a regular polygon, a circle, or a band
/// along an axis.</summary>
public static class Footprints
{
    /// <summary>The outline seen from above, each corner once.</summary>
    public static IReadOnlyList<Vec2> Plan(IReadOnlyList<Vec3> outer) => Polyline2.Dedupe([.. outer.Select(p => p.Xy)], true);

    /// <summary>The corners, those on a straight run between two others left out.</summary>
    private static List<Vec2> Corners(IReadOnlyList<Vec2> plan)
    {
        var c = plan.ToList();
        for (int i = 0; c.Count > 2 && i < c.Count;)
        {
            var (a, b, d) = (c[(i + c.Count - 1) % c.Count], c[i], c[(i + 1) % c.Count]);
            if (Math.Abs(Vec2.Cross(b - a, d - b)) <= 1e-6 * (b - a).Length * (d - b).Length) c.RemoveAt(i);
            else i++;
        }
        return c;
    }

    /// <summary>Four corners square to each other: the centre, the first side's length, the next one's, and the
    /// first side's direction (degrees).</summary>
    public static (Vec2 At, double Length, double Width, double Angle)? Rectangle(IReadOnlyList<Vec2> plan)
    {
        var c = Corners(plan);
        if (c.Count != 4) return null;
        for (int i = 0; i < 4; i++)
        {
            var (e, f) = (c[(i + 1) % 4] - c[i], c[(i + 2) % 4] - c[(i + 1) % 4]);
            if (Math.Abs(Vec2.Dot(e, f)) > 1e-3 * e.Length * f.Length) return null;
        }
        var side = c[1] - c[0];
        return ((c[0] + c[1] + c[2] + c[3]) * 0.25, side.Length, (c[2] - c[1]).Length, Math.Atan2(side.Y, side.X) * 180 / Math.PI);
    }

    /// <summary>Equal sides with their corners on one circle (within half a percent): the centre, that circle's
    /// radius, the number of sides, and the first corner's direction from the centre (degrees).</summary>
    public static (Vec2 Centre, double Radius, int Sides, double Turned)? RegularPolygon(IReadOnlyList<Vec2> plan)
    {
        var c = Corners(plan);
        if (c.Count < 3) return null;
        var centre = new Vec2(c.Average(p => p.X), c.Average(p => p.Y));
        var radius = c.Average(p => (p - centre).Length);
        var sides = Enumerable.Range(0, c.Count).Select(i => (c[(i + 1) % c.Count] - c[i]).Length).ToList();
        if (c.Any(p => Math.Abs((p - centre).Length - radius) > 0.005 * radius) || sides.Any(s => Math.Abs(s - sides.Average()) > 0.005 * sides.Average()))
            return null;
        return (centre, radius, c.Count, Math.Atan2(c[0].Y - centre.Y, c[0].X - centre.X) * 180 / Math.PI);
    }

    /// <summary>Eight points or more on one circle (within a percent), however spaced: its centre and radius.</summary>
    public static (Vec2 Centre, double Radius)? Circle(IReadOnlyList<Vec2> plan)
    {
        if (plan.Count < 8) return null;
        var centre = new Vec2(plan.Average(p => p.X), plan.Average(p => p.Y));
        var radius = plan.Average(p => (p - centre).Length);
        return radius > 0 && plan.All(p => Math.Abs((p - centre).Length - radius) <= 0.01 * radius) ? (centre, radius) : null;
    }

    /// <summary>The footprint as a band along its longest side: the axis through the band's middle from end to
    /// end, the band's width, and how much of the band the footprint fills.</summary>
    public static (Vec2 Start, Vec2 End, double Width, double Fill)? Axis(IReadOnlyList<Vec2> plan)
    {
        var c = Corners(plan);
        if (c.Count < 3) return null;
        var i = Enumerable.Range(0, c.Count).MaxBy(k => (c[(k + 1) % c.Count] - c[k]).Length);
        var u = (c[(i + 1) % c.Count] - c[i]).Normalized();
        var v = u.Perp;
        var (lo, hi) = (c.Min(p => Vec2.Dot(p, u)), c.Max(p => Vec2.Dot(p, u)));
        var (a, b) = (c.Min(p => Vec2.Dot(p, v)), c.Max(p => Vec2.Dot(p, v)));
        if (hi - lo < 1e-9 || b - a < 1e-9) return null;
        var mid = (a + b) / 2;
        return (u * lo + v * mid, u * hi + v * mid, b - a, Math.Abs(Polygon2.SignedArea(c)) / ((hi - lo) * (b - a)));
    }
}
