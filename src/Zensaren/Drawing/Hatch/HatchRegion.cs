using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// Closed-loop hatch region discovery. The region for a seed point is the smallest closed
/// loop containing it, together with the loops lying inside that loop (but not around the
/// point), which act as islands under the even-odd rule — e.g. ring = outer border minus island hole.
/// </summary>
public static class HatchRegion
{
    /// <summary>Closed-ring area magnitude (shoelace). Direction-independent.</summary>
    public static double LoopArea(IReadOnlyList<Vec2> pts) => Math.Abs(Polygon2.SignedArea(pts));

    private sealed record Loop(IReadOnlyList<Vec2> Pts, double Area, double MinX, double MinY, double MaxX, double MaxY);
    private static Loop Info(IReadOnlyList<Vec2> pts)
        => new(pts, LoopArea(pts), pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));

    /// <summary>True when <paramref name="p"/> lies on the boundary of <paramref name="l"/>
    /// (within <paramref name="tol"/>).</summary>
    private static bool OnBoundary(Vec2 p, Loop l, double tol)
    {
        // j starts at the last vertex, so the closing edge from the last point back to the first
        // is checked too.
        int i = 0, j = l.Pts.Count - 1;
        for (; i < l.Pts.Count; j = i++)
            if (Polyline2.SegmentDistance(p, l.Pts[j], l.Pts[i]) <= tol) return true;
        return false;
    }

    /// <inheritdoc cref="Polygon2.Contains"/>
    public static bool Contains(IReadOnlyList<Vec2> poly, Vec2 p) => Polygon2.Contains(poly, p);

    /// <summary>True when <paramref name="inner"/> lies inside <paramref name="outer"/>:
    /// strictly smaller, within its bounding box, and with every vertex that is off its
    /// boundary lying inside it. When all vertices sit on the boundary, the centroid decides.</summary>
    private static bool Inside(Loop inner, Loop outer)
    {
        // Equal areas are refused, so a loop never counts as inside a copy of itself and no two
        // loops are inside each other.
        if (inner.Area >= outer.Area) return false;                 // must be strictly smaller
        if (inner.MinX < outer.MinX - 1e-9 || inner.MaxX > outer.MaxX + 1e-9
         || inner.MinY < outer.MinY - 1e-9 || inner.MaxY > outer.MaxY + 1e-9) return false;
        // Extent-relative tolerance with a small absolute floor.
        double tol = Math.Max(Math.Max(outer.MaxX - outer.MinX, outer.MaxY - outer.MinY) * 1e-9, 1e-12);
        bool hasInterior = false;
        foreach (Vec2 p in inner.Pts)
            if (!OnBoundary(p, outer, tol))
            {
                if (!Contains(outer.Pts, p)) return false;          // an outside vertex disqualifies
                hasInterior = true;
            }
        if (hasInterior) return true;
        // When every vertex lies on the outer boundary, no vertex can decide, so the vertex
        // average is tested instead.
        Vec2 c = new(inner.Pts.Average(p => p.X), inner.Pts.Average(p => p.Y));
        return Contains(outer.Pts, c);                              // a boundary-sliding probe still decides by its centroid
    }

    /// <summary>True when two loops are the SAME ring (up to rotation/vertex
    /// count): near-equal area and bbox, and each one's vertices lie on the other's boundary.
    /// Tolerances scale with the extent of <paramref name="a"/>.</summary>
    private static bool Same(Loop a, Loop b)
    {
        // The 1e-9 floor keeps the tolerances above zero for a loop whose extent collapses to a
        // point.
        double scale = Math.Max(Math.Max(a.MaxX - a.MinX, a.MaxY - a.MinY), 1e-9);
        double tol = scale * 1e-6;
        // Area tolerance grows with the square of the extent, to match area units.
        double areaTol = scale * scale * 1e-6;
        if (Math.Abs(a.Area - b.Area) > areaTol) return false;
        if (Math.Abs(a.MinX - b.MinX) > tol || Math.Abs(a.MinY - b.MinY) > tol
         || Math.Abs(a.MaxX - b.MaxX) > tol || Math.Abs(a.MaxY - b.MaxY) > tol) return false;
        // A true duplicate's vertices lie ON the other ring's boundary (order/rotation-free).
        return a.Pts.All(v => OnBoundary(v, b, tol)) && b.Pts.All(v => OnBoundary(v, a, tol));
    }

    /// <summary>The region loops for <paramref name="p"/>: the smallest loop containing it first,
    /// then the outermost loops inside it that do not contain the point, then the loops nested
    /// within those. Loops with fewer than three vertices or negligible area are ignored.
    /// Null when no loop contains the point.</summary>
    public static List<IReadOnlyList<Vec2>>? At(Vec2 p, IEnumerable<IReadOnlyList<Vec2>> loops)
    {
        // Dedup SAME rings first — duplicates would otherwise be taken for islands of each other.
        var all = new List<Loop>();
        foreach (IReadOnlyList<Vec2> pts in loops)
        {
            // Fewer than three points cannot enclose any area.
            if (pts.Count < 3) continue;
            Loop ci = Info(pts);
            double ciSpan = Math.Max(ci.MaxX - ci.MinX, ci.MaxY - ci.MinY);
            // Area is compared with the squared span, so the sliver test does not depend on
            // drawing scale.
            if (ci.Area <= ciSpan * ciSpan * 1e-12) continue;       // tiny drafting slivers
            // The first of a set of duplicates is kept, so the result uses that loop's vertex
            // list.
            if (all.Any(v => Same(v, ci))) continue;                // same ring (rotation/identity) — keep one
            all.Add(ci);
        }
        // The bounding box test cheaply rejects loops before the full point-in-polygon check.
        Loop? outer = null;
        foreach (Loop c in all)
            if (p.X >= c.MinX && p.X <= c.MaxX && p.Y >= c.MinY && p.Y <= c.MaxY && Contains(c.Pts, p))
                if (outer == null || c.Area < outer.Area) outer = c;
        if (outer == null) return null;

        // Loops that also contain the point surround it and so are not islands; only loops
        // strictly inside outer qualify.
        var candidates = all.Where(l => l != outer && !Contains(l.Pts, p) && Inside(l, outer)).ToList();

        // Holes are the candidates that no other candidate encloses; the rest are nested within them.
        var holes = candidates.Where(l => !candidates.Any(o => o != l && Inside(l, o))).ToList();
        var nested = candidates.Where(l => !holes.Contains(l)).ToList();

        // outer always comes first, so callers can treat element 0 as the border and the rest as
        // islands for even-odd fill.
        var result = new List<IReadOnlyList<Vec2>> { outer.Pts };
        result.AddRange(holes.Select(h => h.Pts));
        result.AddRange(nested.Select(h => h.Pts));
        return result;
    }
}
