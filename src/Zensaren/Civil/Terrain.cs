using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>
/// A triangulated ground surface with point location and vertical ray casting,
/// the spatial query that lets anything stand on the ground.
/// </summary>
public sealed class Terrain
{
    public Tin Tin { get; }
    public (Vec3 Min, Vec3 Max) Bounds { get; }

    public Terrain(Tin tin)
    {
        Tin = tin;
        var pts = tin.Points;
        Bounds = pts.Count == 0 ? default : (
            new Vec3(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Min(q => q.Z)),
            new Vec3(pts.Max(q => q.X), pts.Max(q => q.Y), pts.Max(q => q.Z)));
        _minX = Bounds.Min.X; _minY = Bounds.Min.Y;
        var sizeX = Bounds.Max.X - _minX; var sizeY = Bounds.Max.Y - _minY;
        // Cell side is twice the mean triangle's square side, so a cell holds about four
        // triangles: 10,000 square units over 400 triangles gives 10. The floors keep flat or
        // empty extents from giving a zero cell.
        _cell = Math.Max(2.0 * Math.Sqrt(Math.Max(sizeX * sizeY, 1e-9)
            / Math.Max(tin.Triangles.Count, 1)), 1e-6);
        _nx = Math.Max(1, (int)Math.Ceiling(sizeX / _cell) + 1);
        _ny = Math.Max(1, (int)Math.Ceiling(sizeY / _cell) + 1);
        _cells = new List<int>[_nx * _ny];
        for (var t = 0; t < tin.Triangles.Count; t++)
        {
            var (a, b, c) = tin.Triangles[t];
            var x0 = Math.Min(pts[a].X, Math.Min(pts[b].X, pts[c].X));
            var x1 = Math.Max(pts[a].X, Math.Max(pts[b].X, pts[c].X));
            var y0 = Math.Min(pts[a].Y, Math.Min(pts[b].Y, pts[c].Y));
            var y1 = Math.Max(pts[a].Y, Math.Max(pts[b].Y, pts[c].Y));
            for (var ix = Cx(x0); ix <= Cx(x1); ix++)
                for (var iy = Cy(y0); iy <= Cy(y1); iy++)
                    (_cells[iy * _nx + ix] ??= new List<int>()).Add(t);
        }
    }
    private readonly double _minX, _minY, _cell;
    private readonly int _nx, _ny;
    private readonly List<int>[] _cells;
    private int Cx(double x) => Math.Clamp((int)Math.Floor((x - _minX) / _cell), 0, _nx - 1);
    private int Cy(double y) => Math.Clamp((int)Math.Floor((y - _minY) / _cell), 0, _ny - 1);

    /// <summary>Ground height directly below (or above) a plan point, or null
    /// beyond the surface.</summary>
    public double? ElevationAt(double x, double y)
    {
        // The count check comes first because an empty surface has default bounds at the origin.
        if (Tin.Triangles.Count == 0 || x < Bounds.Min.X - 1e-9
            || x > Bounds.Max.X + 1e-9 || y < Bounds.Min.Y - 1e-9 || y > Bounds.Max.Y + 1e-9)
            return null;
        var pts = Tin.Points;
        foreach (var t in _cells[Cy(y) * _nx + Cx(x)] ?? new List<int>())
        {
            var (a, b, c) = Tin.Triangles[t];
            var (p, q, r) = (pts[a], pts[b], pts[c]);
            var d = (q.Y - r.Y) * (p.X - r.X) + (r.X - q.X) * (p.Y - r.Y);
            // Triangles with no plan area are skipped to avoid dividing by zero.
            if (Math.Abs(d) < 1e-300) continue;
            var u = ((q.Y - r.Y) * (x - r.X) + (r.X - q.X) * (y - r.Y)) / d;
            var v = ((r.Y - p.Y) * (x - r.X) + (p.X - r.X) * (y - r.Y)) / d;
            var w = 1 - u - v;
            // The small negative tolerance lets points on shared edges match; the first triangle
            // found wins.
            if (u >= -1e-9 && v >= -1e-9 && w >= -1e-9)
                return u * p.Z + v * q.Z + w * r.Z;
        }
        return null;
    }

    /// <summary>Ray casting against the surface: the direction is scaled to a
    /// unit plan run, the run is walked in fine steps up to
    /// <paramref name="maxRun"/> and the first sign change is bisected. Null
    /// when the ray has no plan run, leaves the surface or never crosses it.</summary>
    public Vec3? Hit(Vec3 origin, Vec3 dir, double maxRun)
    {
        var hxy = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        if (hxy < 1e-12) return null;
        // With a unit plan run, s and maxRun are horizontal distances.
        var u = dir * (1 / hxy);
        double F(double s)
        {
            var p = origin + u * s;
            var e = ElevationAt(p.X, p.Y);
            return e is { } g ? p.Z - g : double.NaN;
        }
        // A crossing that enters and leaves within one step is not seen.
        var step = Math.Max(_cell / 4, 0.05);
        var r0 = F(0);
        var s0 = 0.0;
        if (double.IsNaN(r0)) return null;
        for (var s = step; s < maxRun + step - 1e-9; s += step)
        {
            var r1 = F(Math.Min(s, maxRun));
            // Leaving the surface ends the search, even if the ray would cross later.
            if (double.IsNaN(r1)) return null;
            if (Math.Sign(r1) != Math.Sign(r0) || r1 == 0)
            {
                double lo = s0, hi = Math.Min(s, maxRun);
                for (var k = 0; k < 40; k++)
                {
                    var m = (lo + hi) / 2;
                    if (Math.Sign(F(m)) == Math.Sign(r0)) lo = m; else hi = m;
                }
                return origin + u * ((lo + hi) / 2);
            }
            r0 = r1;
            s0 = s;
        }
        return null;
    }

    /// <summary>An isoline of the surface at a level: each triangle crossing
    /// contributes one segment between its two edge intersections.</summary>
    public List<(Vec2 A, Vec2 B)> Contour(double z)
    {
        var segs = new List<(Vec2, Vec2)>();
        var pts = Tin.Points;
        foreach (var (a, b, c) in Tin.Triangles)
        {
            var cross = new List<Vec2>(2);
            foreach (var (i, j) in new[] { (a, b), (b, c), (c, a) })
            {
                var p = pts[i]; var q = pts[j];
                // A vertex exactly at z counts as above, so a triangle gives zero or two
                // crossings.
                if ((p.Z < z) != (q.Z < z))
                {
                    var t = (z - p.Z) / (q.Z - p.Z);
                    cross.Add(new Vec2(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
                }
            }
            if (cross.Count == 2 && (cross[1] - cross[0]).Length > 1e-9)
                segs.Add((cross[0], cross[1]));
        }
        return segs;
    }

    /// <summary>Contour levels covering the surface at a fixed interval.</summary>
    public IEnumerable<double> Levels(double interval)
    {
        if (!(interval > 0) || Tin.Triangles.Count == 0) yield break;
        // Starts at the first multiple at or above Min.Z: Min.Z 12.3 with interval 5 starts at 15.
        for (var z = Math.Ceiling(Bounds.Min.Z / interval - 1e-9) * interval;
             z <= Bounds.Max.Z + 1e-9; z += interval)
        {
            yield return Math.Round(z / interval) * interval;
            // Stops when interval is too small to move z, which would otherwise loop forever.
            if (z + interval == z) yield break;
        }
    }

    /// <summary>Boundary edges: directed triangle edges whose reverse no
    /// triangle holds.</summary>
    public List<(int A, int B)> Boundary()
    {
        var all = new HashSet<(int, int)>();
        foreach (var (a, b, c) in Tin.Triangles)
        {
            all.Add((a, b)); all.Add((b, c)); all.Add((c, a));
        }
        return all.Where(e => !all.Contains((e.Item2, e.Item1))).ToList();
    }
}
