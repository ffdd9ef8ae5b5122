using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

/// <summary>Shared geometry helpers turning DXF curve definitions into straight CV segments. The
/// CV is straight-segment based, so curves (arcs, ellipses, splines, bulged polylines) are sampled
/// at a fine fixed step.</summary>
public static class DxfCurves
{
    /// <summary>About 5°.</summary>
    public const double Step = 0.08726646259971647;   // ~5°

    /// <summary>A LWPOLYLINE path with bulge, as (vertex, bulge-to-next), the last wrapping to the
    /// first when closed.</summary>
    public static List<Vec2> Polyline(IReadOnlyList<(Vec2 P, double Bulge)> verts, bool closed)
    {
        // Collects the flattened path; an empty vertex list gives an empty path, and an open
        // polyline of n vertices yields n - 1 spans.
        var points = new List<Vec2>();
        var n = verts.Count;
        if (n == 0) return points;
        var count = closed ? n : n - 1;
        points.Add(verts[0].P);
        for (var i = 0; i < count; i++)
        {
            var from = verts[i];
            var to = verts[(i + 1) % n];
            // A near-zero bulge, or two coincident vertices, is drawn as a straight step, since
            // the arc radius would be undefined or infinite.
            if (Math.Abs(from.Bulge) < 1e-12 || (to.P - from.P).Length < 1e-12)
            {
                points.Add(to.P);
                continue;
            }
            var (center, r, a0, a1) = BulgeArc(from.P, to.P, from.Bulge);
            var arc = Arc(center, r, a0, a1);
            // BulgeArc swaps the angles for a negative bulge so Arc can always sweep
            // counter-clockwise; reversing puts the points back in from-to order.
            if (from.Bulge < 0) arc.Reverse();
            // Starts at 1 because the arc's first point is the vertex already added.
            for (var k = 1; k < arc.Count; k++) points.Add(arc[k]);
        }
        return points;
    }

    /// <summary>Centre and angles of the arc a polyline bulge describes between two vertices.</summary>
    public static (Vec2 Center, double R, double A0, double A1) BulgeArc(Vec2 a, Vec2 b, double bulge)
    {
        // The included angle is four times the arctangent of the bulge, so bulge 1 gives 180°, a
        // semicircle.
        var phi = 4.0 * Math.Atan(Math.Abs(bulge));
        var chord = (b - a).Length;
        var r = chord / (2 * Math.Sin(phi / 2));
        var mid = (a + b) * 0.5;
        // The centre's distance from the chord midpoint; it flips side when the arc sweeps past
        // 180°. Max(0, …) keeps rounding from taking the root of a small negative.
        var half = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4)) * (phi > Math.PI ? -1 : 1);
        var n = (b - a).Normalized().Perp;
        var center = mid + n * (bulge > 0 ? half : -half);
        var a0 = Math.Atan2(a.Y - center.Y, a.X - center.X) * 180 / Math.PI;
        var a1 = Math.Atan2(b.Y - center.Y, b.X - center.X) * 180 / Math.PI;
        return bulge > 0 ? (center, r, a0, a1) : (center, r, a1, a0);
    }

    /// <summary>An arc drawn counter-clockwise from <paramref name="startDeg"/> to
    /// <paramref name="endDeg"/>, sampled to <see cref="Step"/>.</summary>
    public static List<Vec2> Arc(Vec2 c, double r, double startDeg, double endDeg)
    {
        var a0 = startDeg * Math.PI / 180;
        var a1 = endDeg * Math.PI / 180;
        // The sweep is brought into (0, 2π], so equal start and end angles draw a full circle
        // rather than nothing.
        var sweep = a1 - a0;
        while (sweep <= 1e-12) sweep += 2 * Math.PI;
        while (sweep > 2 * Math.PI + 1e-9) sweep -= 2 * Math.PI;
        // At least two spans, so a tiny arc still bends; a 90° sweep gives ceil(1.5708 / 0.0873) =
        // 18 spans.
        var n = Math.Max(2, (int)Math.Ceiling(sweep / Step));
        return Enumerable.Range(0, n + 1).Select(i =>
        {
            var a = a0 + sweep * i / n;
            return c + new Vec2(Math.Cos(a), Math.Sin(a)) * r;
        }).ToList();
    }

    /// <summary>An ellipse (or a part of one).</summary>
    public static List<Vec2> Ellipse(Vec2 c, Vec2 major, double ratio, double start, double end)
    {
        var minor = major.Perp * ratio;
        var sweep = end - start;
        while (sweep <= 1e-12) sweep += 2 * Math.PI;
        while (sweep > 2 * Math.PI + 1e-9) sweep -= 2 * Math.PI;
        // At least four spans, so a short elliptical arc keeps some curvature.
        var n = Math.Max(4, (int)Math.Ceiling(sweep / Step));
        return Enumerable.Range(0, n + 1).Select(i =>
        {
            var a = start + sweep * i / n;
            return c + major * Math.Cos(a) + minor * Math.Sin(a);
        }).ToList();
    }

    /// <summary>A spline: De Boor's algorithm over the control points with weights and knots,
    /// sampled eight times per span.</summary>
    public static List<Vec2> Spline(int degree, IReadOnlyList<double> knots, IReadOnlyList<Vec2> controls,
        IReadOnlyList<double> weights, IReadOnlyList<Vec2> fits)
    {
        // With fewer than two control points the fit points are returned as they stand.
        if (controls.Count < 2) return fits.ToList();
        var p = Math.Clamp(degree, 1, Math.Max(1, controls.Count - 1));
        var n = controls.Count;
        double[] k;
        // The given knots are used only when their count is exactly n + p + 1; otherwise a clamped
        // uniform vector is built.
        if (knots.Count == n + p + 1) k = knots.ToArray();
        else    // clamped open knot vector
        {
            // For n = 4 and p = 2 this gives 0,0,0,1,2,2,2.
            k = Enumerable.Range(0, n + p + 1).Select(i => (double)Math.Clamp(i - p, 0, n - p)).ToArray();
        }
        var w = weights.Count == n ? weights.ToArray() : Enumerable.Repeat(1.0, n).ToArray();
        // The curve's valid range is [k[p], k[n]]; knots outside it only support the end spans.
        var t0 = k[p];
        var t1 = k[n];
        var segments = Math.Max(1, n - p) * 8;
        var outp = new List<Vec2>(segments + 1);
        for (var s = 0; s <= segments; s++)
        {
            var t = t0 + (t1 - t0) * s / segments;
            outp.Add(DeBoor(t, p, k, controls, w));
        }
        return outp;
    }

    static Vec2 DeBoor(double t, int p, double[] k, IReadOnlyList<Vec2> c, double[] w)
    {
        var n = c.Count;
        // Finds the span holding t, capped at n - 1 so that t equal to the last knot still selects
        // a real span.
        var l = p;
        while (l < n - 1 && t >= k[l + 1]) l++;
        var d = new double[p + 1];
        var e = new double[p + 1];
        var f = new double[p + 1];
        for (var j = 0; j <= p; j++)
        {
            var i = l - p + j;
            d[j] = c[i].X * w[i];
            e[j] = c[i].Y * w[i];
            f[j] = w[i];
        }
        for (var r = 1; r <= p; r++)
        {
            for (var j = p; j >= r; j--)
            {
                var i = l - p + j;
                var den = k[i + p - r + 1] - k[i];
                // A zero-length knot interval gives weight 0 rather than a division by zero.
                var a = den <= 0 ? 0 : (t - k[i]) / den;
                d[j] = (1 - a) * d[j - 1] + a * d[j];
                e[j] = (1 - a) * e[j - 1] + a * e[j];
                f[j] = (1 - a) * f[j - 1] + a * f[j];
            }
        }
        // Homogeneous coordinates are divided by the blended weight; a zero weight leaves them
        // undivided.
        return f[p] != 0 ? new Vec2(d[p] / f[p], e[p] / f[p]) : new Vec2(d[p], e[p]);
    }

    /// <summary>A line type mapped to one of the four Zensaren draws: continuous, dashed, dotted or
    /// dashdot.</summary>
    public static string LineType(string? name, double[]? elements)
    {
        var upper = (name ?? "").ToUpperInvariant();
        // A pattern of one element or fewer has no dash-gap rhythm, so it is drawn continuous.
        if (upper is "" or "CONTINUOUS" or "BYLAYER" or "BYBLOCK" || elements == null || elements.Length <= 1)
            return "continuous";
        var dashes = elements.Count(e => e > 1e-12);
        // A zero element is a dot, not a gap; negative elements are counted by neither test.
        var gaps = elements.Count(e => Math.Abs(e) <= 1e-12);
        if (dashes > 0 && gaps > 0) return "dashdot";
        if (dashes == 0 && gaps > 0) return "dotted";   // only dots
        // dashes only — a dash-dot type is recognisable from its name
        if (upper.Contains("DOT") && upper.Contains("DASH")) return "dashdot";
        if (upper.Contains("DOT")) return "dotted";
        return "dashed";
    }
}
