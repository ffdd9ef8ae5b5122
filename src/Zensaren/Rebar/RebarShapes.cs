using System.Globalization;
using Zensaren.Geometry;

namespace Zensaren.Rebar;

/// <summary>The bar shapes: their dimensions and defaults, the centreline each bends to, its cut length, and
/// the figures a bar's label, schedule and colour are made of.</summary>
public static class RebarShapes
{
    /// <summary>A dimension of a shape and its default (metres).</summary>
    public sealed record Param(string Key, double Default);

    /// <summary>A shape: its key, label, dimensions, the diameter a new bar takes, and its centreline from its dimensions.</summary>
    public sealed record ShapeDef(string Key, string Label, IReadOnlyList<Param> Params, double DefaultDiameter,
        Func<RebarSpec, IReadOnlyList<Vec2>> Points, bool Closed = false);

    private static readonly ShapeDef[] Builtin =
    [
        new("straight", "Straight bar", [new("length", 3)], 0.012, s => [new(0, 0), new(s["length"], 0)]),
        new("L", "L bar", [new("a", 0.5), new("b", 2)], 0.012, s => [new(0, s["a"]), new(0, 0), new(s["b"], 0)]),
        new("U", "U bar", [new("a", 0.5), new("b", 1), new("c", 0.5)], 0.012, s => [new(0, s["a"]), new(0, 0), new(s["b"], 0), new(s["b"], s["c"])]),
        new("stirrup", "Stirrup", [new("a", 0.25), new("b", 0.45)], 0.008,
            s => [new(0, 0), new(s["a"], 0), new(s["a"], s["b"]), new(0, s["b"]), new(0, 0)], true),
        // A dot is a bar seen end on: it has a length, and no shape in its view.
        new("dot", "Bar seen end on", [new("length", 3)], 0.012, s => [new(0, 0)]),
        // A bar bent to its own vertices, as drawn.
        new("polyline", "Bar bent as drawn", [], 0.012, s => s.Vertices is { Count: >= 2 } v ? v : [new(0, 0), new(1, 0)]),
    ];

    public static bool IsShape(string? shape) => shape is not null && (Builtin.Any(d => d.Key == shape) || RebarShapeData.Find(shape) is not null);

    /// <summary>A shape's definition; an unknown one reads as a straight bar.</summary>
    public static ShapeDef Def(string shape) => Builtin.FirstOrDefault(d => d.Key == shape) ?? RebarShapeData.Find(shape) ?? Builtin[0];

    /// <summary>A diameter as drawings write it: ⌀16.</summary>
    public static string Dia(double d) => "⌀" + Math.Round(d * 1000, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>A length in whole millimetres.</summary>
    public static string Mm(double v) => Math.Round(v * 1000).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>A 90° hook's straight length for a bar of that diameter: twelve diameters.</summary>
    public static double HookLength(double d) => 12 * d;

    public static (Hook? Start, Hook? End) HooksOf(RebarSpec s) => (s.HookStart, s.HookEnd);

    /// <summary>The bend's inner radius: the bar's own, else half the mandrel (4 diameters up to 16 mm, 7 above).</summary>
    public static double RadiusOf(RebarSpec s) => s.BendRadius ?? (s.Diameter <= 0.016 ? 2 : 3.5) * s.Diameter;

    /// <summary>Steel's mass per metre of bar, at 7850 kg/m³.</summary>
    public static double MassPerMetre(double d) => 7850 * Math.PI * d * d / 4;

    /// <summary>The colour bars of a diameter are drawn in, when colours go by diameter.</summary>
    public static string ColorOf(double d) => Math.Round(d * 1000) switch
    {
        <= 6 => "#8e44ad", <= 8 => "#2980b9", <= 10 => "#16a085", <= 12 => "#27ae60",
        <= 14 => "#f39c12", <= 16 => "#d35400", <= 20 => "#c0392b", <= 25 => "#7f8c8d", _ => "#2c3e50",
    };

    /// <summary>The shape's centreline in its own plane, mirrored and turned as the bar is drawn.</summary>
    public static IReadOnlyList<Vec2> Nominal(RebarSpec s)
    {
        var (sin, cos) = Math.SinCos(s.Rotation * Math.PI / 180);
        return [.. Def(s.Shape).Points(s).Select(p => new Vec2(s.MirrorX ? -p.X : p.X, s.MirrorY ? -p.Y : p.Y))
            .Select(p => new Vec2(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos))];
    }

    /// <summary>The centreline as straight pieces, with its hooks: each turned its angle from the leg it ends.</summary>
    public static IReadOnlyList<Seg> Segments(RebarSpec s)
    {
        var pts = Nominal(s);
        var segs = new List<Seg>();
        if (pts.Count < 2) return segs;
        if (s.HookStart is { } h0) segs.Add(new SegLine(pts[0] + Turn(pts[0] - pts[1], -h0.Angle) * h0.Length, pts[0]));
        for (int i = 0; i + 1 < pts.Count; i++) segs.Add(new SegLine(pts[i], pts[i + 1]));
        if (s.HookEnd is { } h1) segs.Add(new SegLine(pts[^1], pts[^1] + Turn(pts[^1] - pts[^2], h1.Angle) * h1.Length));
        return segs;
    }

    /// <summary>The cut length: the centreline's legs and hooks (a dot's own length).</summary>
    public static double Length(RebarSpec s)
    {
        if (s.Shape == "dot") return s["length"];
        var pts = Nominal(s);
        return Enumerable.Range(0, Math.Max(0, pts.Count - 1)).Sum(i => (pts[i + 1] - pts[i]).Length)
            + (s.HookStart?.Length ?? 0) + (s.HookEnd?.Length ?? 0);
    }

    // A direction turned by degrees, at unit length.
    private static Vec2 Turn(Vec2 d, double deg)
    {
        var (sin, cos) = Math.SinCos(deg * Math.PI / 180);
        var u = d.Normalized();
        return new Vec2(u.X * cos - u.Y * sin, u.X * sin + u.Y * cos);
    }
}
