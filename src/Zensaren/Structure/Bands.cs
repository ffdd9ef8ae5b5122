using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The plan band a member of some width covers along its curve, and the curve read from three points.</summary>
internal static class Bands
{
    /// <summary>The band's outline: the left edge from start to end, then the right edge back.</summary>
    public static IReadOnlyList<Vec2> Of(PathCurve c, double width)
    {
        var pts = c.Widened().Append(c.B).ToList();
        var left = new List<Vec2>();
        var right = new List<Vec2>();
        for (int i = 0; i < pts.Count; i++)
        {
            // Each point is moved square to the curve there: the mean direction of the pieces that meet at it.
            var t = (pts[Math.Min(i + 1, pts.Count - 1)] - pts[Math.Max(i - 1, 0)]).Normalized();
            left.Add(pts[i] + t.Perp * (width / 2));
            right.Add(pts[i] - t.Perp * (width / 2));
        }
        right.Reverse();
        return [.. left, .. right];
    }

    /// <summary>The curve from a to b through a third point m on it; without m, or with m on the chord, straight.</summary>
    public static PathCurve Through(Vec2 a, Vec2 b, Vec2? m)
    {
        if (m is not { } p) return new PathCurve(a, b, 0);
        var chord = (b - a).Length;
        var side = Vec2.Cross(b - a, p - a);
        if (chord < 1e-9 || Math.Abs(side) < 1e-9 * chord) return new PathCurve(a, b, 0);
        // The circle through the three points: its radius from the triangle they make.
        double ab = chord, am = (p - a).Length, mb = (b - p).Length;
        var r = ab * am * mb / (2 * Math.Abs(side));
        var h = Math.Sqrt(Math.Max(0, r * r - ab * ab / 4));
        // Of the two centres as far from a as from b, the circle's is the one as far from m too; the arc
        // holding m is the larger one when that centre lies on m's side of the chord.
        var mid = (a + b) * 0.5;
        var across = (b - a).Normalized().Perp * h;
        var centre = Math.Abs((p - (mid + across)).Length - r) < Math.Abs((p - (mid - across)).Length - r) ? mid + across : mid - across;
        var major = Vec2.Dot(p - mid, centre - mid) > 1e-12;
        // A positive rise bulges to the left of a→b, where m lies when side is positive.
        return new PathCurve(a, b, Math.Sign(side) * (major ? r + h : r - h));
    }
}
