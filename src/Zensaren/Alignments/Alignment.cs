using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>
/// A road's or a railway's line, as IFC 4.3 lays it out: horizontal segments (straights, arcs and
/// transitions, each from its start point and direction, its curvature going from the start radius
/// to the end radius: positive left, zero straight), an optional vertical profile over the distance
/// along, and an optional cant.
/// </summary>
public sealed record Alignment(IReadOnlyList<HorizontalSegment> Horizontal, IReadOnlyList<VerticalSegment>? Vertical, CantLayer? Cant)
{
    /// <summary>The curvature of a radius: its inverse, zero for none or an infinite one.</summary>
    public static double CurvatureOf(double? radius) => radius is { } r && r != 0 && double.IsFinite(r) ? 1 / r : 0;

    /// <summary>The alignment ready to be walked.</summary>
    public PreparedAlignment Prepared()
    {
        var h = new PreparedHorizontal(Horizontal);
        return new PreparedAlignment(h, Vertical is { Count: > 0 } v ? new PreparedVertical(v) : null, 0, h.Length);
    }
}

/// <summary>One horizontal segment: its kind, start point, start direction (radians), start and end
/// radius (0 straight, positive turning left), its length, and a railway's gravity centre height.</summary>
public sealed record HorizontalSegment(HorizontalType Type, Vec2 Start, double Direction, double StartRadius, double EndRadius,
    double Length, double? GravityCentreLineHeight);

/// <summary>One vertical segment over the distance along: its kind, where it starts, its length, its
/// start height, start and end gradients, and a vertical curve's radius.</summary>
public sealed record VerticalSegment(VerticalType Type, double StartDistAlong, double HorizontalLength, double StartHeight,
    double StartGradient, double EndGradient, double? RadiusOfCurvature)
{
    public double EndDistAlong => StartDistAlong + HorizontalLength;
}

/// <summary>The cant of a railway: the distance between rail heads and its segments.</summary>
public sealed record CantLayer(double RailHeadDistance, IReadOnlyList<CantSegment> Segments);

/// <summary>One cant segment: its kind, where it starts and how long it is, and the cant of the left
/// and right rails at its start and (where it changes) its end.</summary>
public sealed record CantSegment(CantType Type, double StartDistAlong, double HorizontalLength, double StartCantLeft,
    double? EndCantLeft, double StartCantRight, double? EndCantRight)
{
    public double EndDistAlong => StartDistAlong + HorizontalLength;
    public double EndLeft => EndCantLeft ?? StartCantLeft;
    public double EndRight => EndCantRight ?? StartCantRight;
}

/// <summary>A station equation: from where it stands (At, along), the station back and the station ahead.</summary>
public sealed record StationEquation(double Ahead, double Back, double At);

/// <summary>The station equations that fall on an alignment of that length.</summary>
public sealed class Stationing(double start, double length, IReadOnlyList<StationEquation>? equations)
{
    public IReadOnlyList<StationEquation> Equations { get; } =
        [.. (equations ?? []).Where(e => e.At >= 0 && e.At <= length).OrderBy(e => e.At)];
}

/// <summary>An alignment ready to walk: its plan, its profile, its first station and its length.</summary>
public sealed record PreparedAlignment(PreparedHorizontal Horizontal, PreparedVertical? Vertical, double StartStation, double Length);

/// <summary>A point of the plan: where, which way, its left, and the curvature there.</summary>
public readonly record struct PlanPoint(Vec2 P, double Direction, double Curvature)
{
    public double X => P.X;
    public double Y => P.Y;
    public Vec2 Tangent => new(Math.Cos(Direction), Math.Sin(Direction));
    public Vec2 Left => Tangent.Perp;
}

/// <summary>A point of the profile: its height and gradient.</summary>
public readonly record struct ProfilePoint(double Z, double Gradient);

/// <summary>The plan walked by distance along: each segment from its own start point, direction and
/// curvature law.</summary>
public sealed class PreparedHorizontal
{
    public sealed record Prepared(HorizontalSegment Segment);

    public IReadOnlyList<Prepared> Segments { get; }
    public IReadOnlyList<double> Starts { get; }
    public double Length { get; }

    public PreparedHorizontal(IReadOnlyList<HorizontalSegment> segments)
    {
        Segments = [.. segments.Select(s => new Prepared(s))];
        var starts = new List<double>();
        double at = 0;
        foreach (var s in segments) { starts.Add(at); at += s.Length; }
        Starts = starts;
        Length = at;
    }

    public PlanPoint At(double s)
    {
        if (Segments.Count == 0) return new PlanPoint(default, 0, 0);
        int i = Segments.Count - 1;
        while (i > 0 && Starts[i] > s) i--;
        var seg = Segments[i].Segment;
        double u = Math.Clamp(s - Starts[i], 0, Math.Max(seg.Length, 0));
        double k1 = Alignment.CurvatureOf(seg.StartRadius), k2 = Alignment.CurvatureOf(seg.EndRadius);
        double K(double x) => seg.Length <= 0 ? k1 : k1 + (k2 - k1) * Blend(seg.Type, x / seg.Length);
        // Heading by integrating the curvature, position by integrating the heading (Simpson).
        int n = Math.Max(2, (int)Math.Ceiling(u / 0.5)) * 2;
        double h = u / n, dir = seg.Direction;
        Vec2 p = seg.Start;
        if (u > 0)
            for (int k = 0; k < n; k += 2)
            {
                double x0 = k * h;
                double a0 = dir, a1 = dir + (K(x0) + K(x0 + h)) / 2 * h, a2 = a1 + (K(x0 + h) + K(x0 + 2 * h)) / 2 * h;
                p += new Vec2(Math.Cos(a0) + 4 * Math.Cos(a1) + Math.Cos(a2), Math.Sin(a0) + 4 * Math.Sin(a1) + Math.Sin(a2)) * (h / 3);
                dir = a2;
            }
        return new PlanPoint(p, dir, K(u));
    }

    // How a transition's curvature goes from its start to its end over the fraction t of its length.
    private static double Blend(HorizontalType type, double t) => type switch
    {
        HorizontalType.CircularArc or HorizontalType.Line or HorizontalType.Tangent => 0,
        HorizontalType.BlossSpiral => t * t * (3 - 2 * t),
        HorizontalType.CosineSpiral => (1 - Math.Cos(Math.PI * t)) / 2,
        HorizontalType.SinusoidSpiral => t - Math.Sin(2 * Math.PI * t) / (2 * Math.PI),
        HorizontalType.BiquadraticParabola => t < 0.5 ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t),
        _ => t,
    };
}

/// <summary>The profile walked by distance along: straight grades, and vertical curves whose
/// gradient changes evenly from start to end.</summary>
public sealed class PreparedVertical(IReadOnlyList<VerticalSegment> segments)
{
    public ProfilePoint? At(double s)
    {
        var seg = segments.LastOrDefault(v => v.StartDistAlong <= s + 1e-9);
        if (seg is null || s > segments[^1].EndDistAlong + 1e-9) return null;
        double x = s - seg.StartDistAlong, l = seg.HorizontalLength;
        double g = l > 0 && seg.Type is not (VerticalType.Line or VerticalType.ConstantGradient)
            ? seg.StartGradient + (seg.EndGradient - seg.StartGradient) * x / l : seg.StartGradient;
        double z = seg.StartHeight + (seg.StartGradient + g) / 2 * x;
        return new ProfilePoint(z, g);
    }
}
