using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A path to array along: its length, the point and direction at a distance along it,
/// its axis as points, and whether it closes.</summary>
public sealed record ArrayPath(double Length, Func<double, (Vec2 P, Vec2 Dir)> At, List<Vec2> Axis, bool Closed)
{
    /// <summary>The path along a polyline's straight segments.</summary>
    public static ArrayPath Polyline(List<Vec2> pts)
    {
        var starts = new List<double> { 0 };
        for (int i = 1; i < pts.Count; i++) starts.Add(starts[^1] + (pts[i] - pts[i - 1]).Length);
        (Vec2, Vec2) At(double s)
        {
            s = Math.Clamp(s, 0, starts[^1]);
            int i = Math.Max(0, starts.FindLastIndex(x => x <= s));
            if (i >= pts.Count - 1) i = pts.Count - 2;
            Vec2 d = (pts[i + 1] - pts[i]).Normalized();
            return (pts[i] + d * (s - starts[i]), d);
        }
        return new ArrayPath(starts[^1], At, pts, pts.Count > 2 && (pts[0] - pts[^1]).Length < 1e-6);
    }
}
