using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// A section's properties about its centroid (m², m⁴), in the bar's axes: axis 2 along the
/// section's depth, axis 3 along its width. I33 is the moment of inertia about 3 (bending in the
/// depth), I22 about 2; J the torsion constant; Av2 and Av3 the shear areas.
/// </summary>
public sealed class SectionProperties
{
    public double Area { get; init; }
    public double I22 { get; init; }
    public double I33 { get; init; }
    public double J { get; init; }
    /// <summary>The principal axes' turn from the section's own, for a section that has no axis of
    /// symmetry; every section a member has is symmetric, so it is 0.</summary>
    public double PrincipalDeg { get; init; }
    public double? Av2 { get; init; }
    public double? Av3 { get; init; }
    /// <summary>The outline the principal angle was found from, when it was.</summary>
    public object? Geometric { get; init; }

    public static SectionProperties? Of(Zensaren.Platform.Section? s)
    {
        if (s is null) return null;
        double w = s.Width, d = s.Depth;
        switch (s.Kind)
        {
            case "circle":
            {
                double r = w / 2, a = Math.PI * r * r, i = Math.PI * Math.Pow(r, 4) / 4;
                return new() { Area = a, I22 = i, I33 = i, J = 2 * i, Av2 = 0.9 * a, Av3 = 0.9 * a };
            }
            case "I":
            {
                double tw = s.Web, tf = s.Flange, hw = d - 2 * tf, a = s.Area;
                // EN 1993-1-1 §6.2.6(3): the web takes the shear along the depth, the flanges across it.
                return new()
                {
                    Area = a,
                    I33 = (w * d * d * d - (w - tw) * hw * hw * hw) / 12,
                    I22 = (2 * tf * w * w * w + hw * tw * tw * tw) / 12,
                    J = (2 * w * tf * tf * tf + hw * tw * tw * tw) / 3,
                    Av2 = Math.Max(a - 2 * w * tf + tw * tf, hw * tw), Av3 = a - hw * tw,
                };
            }
            case "box":
            {
                double t = s.Web, a = s.Area, wi = w - 2 * t, di = d - 2 * t;
                double am = (w - t) * (d - t), perimeter = 2 * ((w - t) + (d - t));
                return new()
                {
                    Area = a,
                    I33 = (w * d * d * d - wi * di * di * di) / 12,
                    I22 = (d * w * w * w - di * wi * wi * wi) / 12,
                    J = 4 * am * am * t / perimeter,
                    Av2 = a * d / (w + d), Av3 = a * w / (w + d),
                };
            }
            default:
            {
                // A rectangle or a regular polygon by its outline; the torsion of a rectangle by
                // its thin side, a polygon's as the circle of its area.
                var ring = s.Outline();
                var (a, ixx, iyy) = Moments(ring);
                double j = s.Kind == "rectangle" ? Rectangle(Math.Max(w, d), Math.Min(w, d)) : a * a / (2 * Math.PI);
                return new() { Area = a, I33 = ixx, I22 = iyy, J = j, Av2 = 5.0 / 6 * a, Av3 = 5.0 / 6 * a };
            }
        }
    }

    private static double Rectangle(double a, double b) => a * b * b * b / 3 * (1 - 0.63 * b / a + 0.052 * Math.Pow(b / a, 5));

    // A polygon's area and its second moments ∫y² and ∫x² about the origin, its centre.
    private static (double A, double Ixx, double Iyy) Moments(IReadOnlyList<Vec2> ring)
    {
        double a = 0, ixx = 0, iyy = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            double c = p.X * q.Y - q.X * p.Y;
            a += c / 2;
            ixx += c * (p.Y * p.Y + p.Y * q.Y + q.Y * q.Y) / 12;
            iyy += c * (p.X * p.X + p.X * q.X + q.X * q.X) / 12;
        }
        return (Math.Abs(a), Math.Abs(ixx), Math.Abs(iyy));
    }
}
