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
}
