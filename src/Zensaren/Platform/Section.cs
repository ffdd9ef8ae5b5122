using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A member's cross-section, in metres about its centre: a rectangle (width by depth), a circle,
/// a regular polygon, an I profile (flange and web thicknesses) or a hollow box (wall thickness as its web).
/// Its outline is what a plan cuts and a plain body extrudes; its real shape is the profile itself.</summary>
public sealed class Section
{
    private const int CircleSides = 48;

    public string Kind { get; }
    public double Width { get; }
    public double Depth { get; }
    public int Sides { get; }
    public double Web { get; }
    public double Flange { get; }

    private Section(string kind, double width, double depth, int sides = 0, double web = 0, double flange = 0)
    {
        Kind = kind; Width = width; Depth = depth; Sides = sides; Web = web; Flange = flange;
    }

    public static Section Rectangle(double width, double depth) => new("rectangle", width, depth);
    public static Section Circle(double diameter) => new("circle", diameter, diameter);
    public static Section Polygon(double diameter, int sides) => new("polygon", diameter, diameter, sides);

    /// <summary>A section as stored, or null where it is not one: a kind with positive sizes that fit.</summary>
    public static Section? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        double V(string k) => Json.Number(o[k]) ?? 0;
        Section? s = (string?)o["kind"] switch
        {
            "rectangle" => Rectangle(V("width"), V("depth")),
            "circle" => Circle(V("diameter")),
            "polygon" => Polygon(V("diameter"), (int)V("sides")),
            "I" => new("I", V("width"), V("depth"), 0, V("web"), V("flange")),
            "box" => new("box", V("width"), V("depth"), 0, V("web")),
            _ => null,
        };
        if (s is null || !(s.Width > 0 && s.Depth > 0)) return null;
        if (s.Kind == "polygon" && s.Sides is < 3 or > 64) return null;
        if (s.Kind == "I" && !(s.Web > 0 && s.Web < s.Width && s.Flange > 0 && 2 * s.Flange < s.Depth)) return null;
        if (s.Kind == "box" && !(s.Web > 0 && 2 * s.Web < Math.Min(s.Width, s.Depth))) return null;
        return s;
    }

    public JsonNode ToJson() => Kind switch
    {
        "circle" => new JsonObject { ["kind"] = Kind, ["diameter"] = Width },
        "polygon" => new JsonObject { ["kind"] = Kind, ["diameter"] = Width, ["sides"] = Sides },
        "I" => new JsonObject { ["kind"] = Kind, ["width"] = Width, ["depth"] = Depth, ["web"] = Web, ["flange"] = Flange },
        "box" => new JsonObject { ["kind"] = Kind, ["width"] = Width, ["depth"] = Depth, ["web"] = Web },
        _ => new JsonObject { ["kind"] = Kind, ["width"] = Width, ["depth"] = Depth },
    };

    private static string Cm(double v) => Math.Round(v * 100, 1).ToString(CultureInfo.InvariantCulture);
    private static string Mm(double v) => Math.Round(v * 1000, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>How a type's name reads the section: 30×40, ⌀40, ⌀40/6 in centimetres; profiles in millimetres.</summary>
    public string Label => Kind switch
    {
        "circle" => "⌀" + Cm(Width),
        "polygon" => $"⌀{Cm(Width)}/{Sides}",
        "I" => $"I {Mm(Depth)}×{Mm(Width)}",
        "box" => $"□ {Mm(Depth)}×{Mm(Width)}×{Mm(Web)}",
        _ => Cm(Width) + "×" + Cm(Depth),
    };

    public string Name => Kind + " " + Label;

    /// <summary>A rolled steel profile rather than a cast section.</summary>
    public bool IsProfile => Kind is "I" or "box";

    /// <summary>Whether the body's real shape differs from its outline and holes (an I's flanges and web).</summary>
    public bool HasRealShape => Kind == "I";

    /// <summary>Whether IFC has a parametric profile of this kind; a polygon is written by its corners.</summary>
    public bool HasIfcForm => Kind != "polygon";

    /// <summary>The outline, counter-clockwise about the centre: a circle as a polygon of 48 sides.</summary>
    public IReadOnlyList<Vec2> Outline() => Kind switch
    {
        "circle" => Ring(Width / 2, CircleSides, 0),
        // A polygon stands on a flat side, its first corner turned half a side from the x axis.
        "polygon" => Ring(Width / 2, Sides, Math.PI / Sides),
        _ => Box(Width, Depth),
    };

    /// <summary>The holes that run through the section: a box's inside.</summary>
    public IReadOnlyList<IReadOnlyList<Vec2>> Holes() => Kind == "box" ? [Box(Width - 2 * Web, Depth - 2 * Web)] : [];

    /// <summary>The section's real shape: an I's profile, else its outline and holes.</summary>
    public (IReadOnlyList<Vec2> Ring, IReadOnlyList<IReadOnlyList<Vec2>> Holes) Real()
    {
        if (Kind != "I") return (Outline(), Holes());
        double w = Width / 2, d = Depth / 2, t = Web / 2, f = Flange;
        return ([new(-w, -d), new(w, -d), new(w, -d + f), new(t, -d + f), new(t, d - f), new(w, d - f), new(w, d),
            new(-w, d), new(-w, d - f), new(-t, d - f), new(-t, -d + f), new(-w, -d + f)], []);
    }

    /// <summary>The true area of the section: a circle's is πr², not its polygon's.</summary>
    public double Area => Kind switch
    {
        "circle" => Math.PI * Width * Width / 4,
        "I" => Width * Depth - (Width - Web) * (Depth - 2 * Flange),
        "box" => Width * Depth - (Width - 2 * Web) * (Depth - 2 * Web),
        _ => Math.Abs(Polygon2.SignedArea(Outline())),
    };

    /// <summary>The true area over the area a plain body holds (its outline less its holes): what a plain
    /// body's volume is scaled by to give the member's.</summary>
    public double RealRatio
    {
        get
        {
            var drawn = Math.Abs(Polygon2.SignedArea(Outline())) - Holes().Sum(h => Math.Abs(Polygon2.SignedArea(h)));
            return drawn > 1e-12 ? Area / drawn : 1;
        }
    }

    /// <summary>The section swept from an origin along an axis by a depth, its x along xDir; flipped turns it
    /// upside down.</summary>
    public IfcSweep Sweep(IModelView m, Vec3 origin, Vec3 xDir, Vec3 axis, double depth, bool flipped = false)
    {
        var (ring, holes) = Real();
        IReadOnlyList<Vec2> Turn(IReadOnlyList<Vec2> r) => flipped ? [.. r.Select(p => new Vec2(p.X, -p.Y)).Reverse()] : r;
        return new IfcSweep(Turn(ring), [.. holes.Select(Turn)], origin, axis, xDir, depth, this);
    }

    private static Vec2[] Box(double w, double d) => [new(-w / 2, -d / 2), new(w / 2, -d / 2), new(w / 2, d / 2), new(-w / 2, d / 2)];

    private static Vec2[] Ring(double r, int n, double turn) =>
        [.. Enumerable.Range(0, n).Select(i => new Vec2(Math.Cos(turn + 2 * Math.PI * i / n), Math.Sin(turn + 2 * Math.PI * i / n)) * r)];
}
