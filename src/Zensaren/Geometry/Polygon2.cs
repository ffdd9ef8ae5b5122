namespace Zensaren.Geometry;

/// <summary>Plan polygons as rings of points, the last joined back to the first.</summary>
public static class Polygon2
{
    /// <summary>The area, positive for a counter-clockwise ring.</summary>
    public static double SignedArea(IReadOnlyList<Vec2> ring)
    {
        double a = 0;
        for (int i = 0; i < ring.Count; i++)
            a += Vec2.Cross(ring[i], ring[(i + 1) % ring.Count]);
        return a / 2;
    }

    /// <summary>The ring, turned counter-clockwise where it was not.</summary>
    public static IReadOnlyList<Vec2> EnsureCcw(IReadOnlyList<Vec2> ring) =>
        SignedArea(ring) < 0 ? [.. ring.Reverse()] : ring;

    /// <summary>Whether the point lies inside the ring (even-odd rule).</summary>
    public static bool Contains(IReadOnlyList<Vec2> ring, Vec2 p)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            Vec2 a = ring[i], b = ring[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>The part of the ring where <paramref name="f"/> is at least <paramref name="min"/>,
    /// cut along the line where it equals it (f is taken as linear along each edge).</summary>
    public static List<Vec2> ClipHalf(IReadOnlyList<Vec2> ring, Func<Vec2, double> f, double min = 0)
    {
        var kept = new List<Vec2>();
        for (int i = 0; i < ring.Count; i++)
        {
            Vec2 a = ring[i], b = ring[(i + 1) % ring.Count];
            double fa = f(a) - min, fb = f(b) - min;
            if (fa >= 0) kept.Add(a);
            if ((fa >= 0) != (fb >= 0) && fa != fb) kept.Add(a + (b - a) * (fa / (fa - fb)));
        }
        return kept;
    }

    /// <summary>The part of a ring inside a box grown by pad on every side (Sutherland–Hodgman).</summary>
    public static IEnumerable<Vec2> ClipBox(IReadOnlyList<Vec2> ring, double x0, double y0, double x1, double y1, double pad)
    {
        IReadOnlyList<Vec2> pts = ring;
        (Func<Vec2, double> Inside, bool OnX, double At)[] edges =
        [
            (p => p.X - (x0 - pad), true, x0 - pad), (p => (x1 + pad) - p.X, true, x1 + pad),
            (p => p.Y - (y0 - pad), false, y0 - pad), (p => (y1 + pad) - p.Y, false, y1 + pad),
        ];
        foreach (var (inside, onX, at) in edges)
        {
            var next = new List<Vec2>();
            for (int i = 0; i < pts.Count; i++)
            {
                Vec2 a = pts[i], b = pts[(i + 1) % pts.Count];
                double da = inside(a), db = inside(b);
                if (da >= 0) next.Add(a);
                // The edge crosses the box's side: its crossing point joins the ring.
                if ((da >= 0) != (db >= 0))
                {
                    double t = da / (da - db);
                    var p = a + (b - a) * t;
                    next.Add(onX ? new Vec2(at, p.Y) : new Vec2(p.X, at));
                }
            }
            pts = next;
            if (pts.Count == 0) break;
        }
        return pts;
    }

    /// <summary>The ring with each edge moved out by its distance (the one distance for every edge where one
    /// is given), inward where negative, the corners mitred; a counter-clockwise ring stays so.</summary>
    public static IReadOnlyList<Vec2> Offset(IReadOnlyList<Vec2> ring, IReadOnlyList<double> distances)
    {
        int n = ring.Count;
        double D(int edge) => distances[distances.Count == 1 ? 0 : edge % distances.Count];
        // An edge's outward side is its right for a counter-clockwise ring.
        Vec2 Out(int edge) => -(ring[(edge + 1) % n] - ring[edge]).Normalized().Perp;
        var result = new List<Vec2>(n);
        for (int i = 0; i < n; i++)
        {
            int before = (i - 1 + n) % n;
            Vec2 a = ring[before] + Out(before) * D(before), da = ring[i] - ring[before];
            Vec2 b = ring[i] + Out(i) * D(i), db = ring[(i + 1) % n] - ring[i];
            double den = Vec2.Cross(da, db);
            result.Add(Math.Abs(den) < 1e-12 * da.Length * db.Length ? b : a + da * (Vec2.Cross(b - a, db) / den));
        }
        return result;
    }
}
