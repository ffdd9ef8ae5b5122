namespace Zensaren.Geometry;

/// <summary>Plan polylines.</summary>
public static class Polyline2
{
    /// <summary>The points without repeats: a point within a micron of the one before is dropped,
    /// and for a closed line, a last point on the first.</summary>
    public static IReadOnlyList<Vec2> Dedupe(IReadOnlyList<Vec2> pts, bool closed)
    {
        var kept = new List<Vec2>();
        foreach (Vec2 p in pts)
            if (kept.Count == 0 || (p - kept[^1]).Length > 1e-6) kept.Add(p);
        if (closed && kept.Count > 1 && (kept[0] - kept[^1]).Length <= 1e-6) kept.RemoveAt(kept.Count - 1);
        return kept;
    }

    /// <summary>How far the point lies from the segment a–b.</summary>
    public static double SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
    {
        Vec2 d = b - a;
        double l2 = Vec2.Dot(d, d);
        double t = l2 < 1e-300 ? 0 : Math.Clamp(Vec2.Dot(p - a, d) / l2, 0, 1);
        return (a + d * t - p).Length;
    }
}
