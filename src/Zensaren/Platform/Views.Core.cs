using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The views of the model (ZensarenView elements) and the built-in ones that their ids name:
/// <c>plan:&lt;storey&gt;</c>, a storey's own plan, and <c>3d</c>, the project's shared 3D view.</summary>
public static partial class Views
{
    public const string Class = "ZensarenView";
    public static readonly string[] Kinds = ["plan", "section", "elevation", "plane", "3d"];
    public static readonly string[] Directions = ["north", "south", "east", "west"];

    /// <summary>A plan's cut above its storey's level, in metres, where it sets none.</summary>
    public const double DefaultCut = 1.2;

    /// <summary>The view of that id: a view element, a sheet's paper, a storey's own plan or the shared 3D view.</summary>
    public static Entity? Find(IModelView m, string id)
    {
        if (m.Get(id) is { } e) return e.Class == Class || PaperViews.Is(e) ? e : null;
        if (id == "3d") return GraphicsSets.As3dView(m);
        if (!id.StartsWith("plan:", StringComparison.Ordinal) || m.Get(id[5..]) is not { Class: Spatial.Storey } storey) return null;
        return StoreyPlans.Of(m, storey.Id) ?? new Entity(id, Class, storey.Name, new JsonObject
        {
            ["kind"] = "plan", ["storeyId"] = storey.Id, ["scale"] = 100, ["cutHeight"] = DefaultCut,
        });
    }

    /// <summary>The heights a view cuts and sees: for a plan its cut above its storey and its view
    /// range; for another view the cut at its own height and the model's whole depth.</summary>
    public static ViewRanges.Resolved Range(IModelView m, Entity view)
    {
        var storey = view.Str("storeyId") is { } sid ? m.Get(sid) : null;
        var level = storey?.Num("elevation") ?? 0;
        var cutHeight = view.NumOrNull("cutHeight") ?? DefaultCut;
        var cut = level + cutHeight;
        if (view.Str("kind") is not ("plan" or null) || SitePlans.Of(view) is not null)
            return new(cut, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
        var range = ViewRange.From(view.Attrs["viewRange"]) ?? ViewRanges.Default(cutHeight);
        return new(cut, ViewRanges.Height(m, storey, range.Top), ViewRanges.Height(m, storey, range.Bottom), ViewRanges.Height(m, storey, range.Depth));
    }

    /// <summary>The shapes a level marker is drawn in.</summary>
    public static readonly string[] LevelMarkStyles = ["open", "half", "filled", "tick"];

    /// <summary>The key of an orientation that follows the user coordinate system rather than an angle.</summary>
    public const string FollowUcs = "followUcs";

    /// <summary>Which storeys a plan or a 3D view shows beside its own: its home storey alone, some
    /// others, or all; and whether the others are faded.</summary>
    public sealed record StoreyDisplay(string Mode, HashSet<string> Storeys, bool Halftone)
    {
        public static readonly string[] Modes = ["home", "some", "all"];

        public JsonObject ToJson() => new()
        {
            ["mode"] = Mode, ["ids"] = new JsonArray([.. Storeys.Order(StringComparer.Ordinal).Select(id => (JsonNode)id)]), ["halftone"] = Halftone,
        };

        public static StoreyDisplay Of(Entity view) => From(view.Attrs["storeys"]);

        public static StoreyDisplay From(JsonNode? n) => n is JsonObject o
            ? new((string?)o["mode"] is { } mode && Modes.Contains(mode) ? mode : "home",
                (o["ids"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToHashSet(),
                o["halftone"] is JsonValue h && h.TryGetValue(out bool fade) && fade)
            : new("home", [], false);
    }

    /// <summary>A plan's orientation from a request: an angle in degrees (none for 0), or the user
    /// coordinate system where <c>followUcs</c> is true.</summary>
    public static JsonNode? OrientationArg(JsonNode? angle, JsonNode? followUcs)
    {
        if (followUcs is JsonValue f && f.TryGetValue(out bool follow) && follow) return new JsonObject { [FollowUcs] = true };
        if (angle is null) return null;
        var deg = Json.Number(angle) is { } d && double.IsFinite(d) ? Math.IEEERemainder(d, 360) : throw new CommandException("A view's angle is in degrees.");
        return Math.Abs(deg) < 1e-9 ? null : new JsonObject { ["angle"] = Math.Round(deg, 6) };
    }

    /// <summary>A reference plane's attributes from a request: through a line in plan (two points,
    /// standing upright and facing its left) or through an origin facing a bearing, tilted.</summary>
    public static JsonObject PlaneFrom(ICommandContext ctx, JsonObject a)
    {
        var plane = new JsonObject();
        if (a["points"] is JsonArray { Count: >= 2 } pts)
        {
            Vec2 p = Args.PointOf(pts[0]), q = Args.PointOf(pts[1]);
            if ((q - p).Length < 1e-9) throw new CommandException("A plane's line runs between two points apart.");
            var left = (q - p).Normalized().Perp;
            plane["x"] = p.X; plane["y"] = p.Y; plane["z"] = Json.Number(a["z"]) ?? 0;
            plane["bearing"] = Math.Round(Math.Atan2(left.Y, left.X) * 180 / Math.PI, 6);
            plane["tilt"] = 0;
            plane["width"] = Math.Round((q - p).Length, 6);
            return plane;
        }
        var origin = Vec(a["origin"] ?? throw new CommandException("A reference plane runs through two points, or an origin facing a bearing."));
        plane["x"] = origin.X; plane["y"] = origin.Y; plane["z"] = origin.Z;
        plane["bearing"] = Json.Number(a["bearing"]) ?? 0;
        var tilt = Json.Number(a["tilt"]) ?? 0;
        if (tilt is < -90 or > 90) throw new CommandException("A plane tilts -90 to 90 degrees.");
        plane["tilt"] = tilt;
        return plane;
    }

    /// <summary>A 3D view's camera from a request: its eye and target, and optionally its up and its
    /// field of view (degrees).</summary>
    public static JsonNode Camera(JsonNode? camera)
    {
        if (camera is not JsonObject c) throw new CommandException("A camera is an eye and a target, [x, y, z] each.");
        Vec3 eye = Vec(c["eye"]), target = Vec(c["target"]);
        if ((target - eye).Length < 1e-9) throw new CommandException("A camera looks from its eye to a target apart from it.");
        var kept = new JsonObject { ["eye"] = Xyz(eye), ["target"] = Xyz(target) };
        if (c["up"] is not null) kept["up"] = Xyz(Vec(c["up"]));
        if (c["fov"] is not null)
            kept["fov"] = Json.Number(c["fov"]) is { } fov && fov is > 1 and < 179 ? fov : throw new CommandException("A camera's field of view is 1 to 179 degrees.");
        if (c["perspective"] is JsonValue pv && pv.TryGetValue(out bool persp)) kept["perspective"] = persp;
        return kept;
    }

    /// <summary>A section box from a request: its two corners, kept low to high.</summary>
    public static JsonNode SectionBox(JsonNode? box)
    {
        if (box is not JsonObject b) throw new CommandException("A section box is {min: [x, y, z], max: [x, y, z]}.");
        Vec3 p = Vec(b["min"]), q = Vec(b["max"]);
        Vec3 lo = new(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Min(p.Z, q.Z)), hi = new(Math.Max(p.X, q.X), Math.Max(p.Y, q.Y), Math.Max(p.Z, q.Z));
        if (hi.X - lo.X < 1e-6 || hi.Y - lo.Y < 1e-6 || hi.Z - lo.Z < 1e-6) throw new CommandException("A section box has a length, a width and a height.");
        return new JsonObject { ["min"] = Xyz(lo), ["max"] = Xyz(hi) };
    }

    private static JsonArray Xyz(Vec3 p) => new(p.X, p.Y, p.Z);

    /// <summary>A point in space from a request: [x, y, z] (z 0 where left out).</summary>
    public static Vec3 Vec(JsonNode? n) =>
        n is JsonArray { Count: >= 2 } p && Json.Number(p[0]) is { } x && Json.Number(p[1]) is { } y
            ? new Vec3(x, y, p.Count > 2 ? Json.Number(p[2]) ?? throw new CommandException("A point is [x, y, z].") : 0)
            : throw new CommandException("A point is [x, y, z].");

    /// <summary>A copy of a view under a new name, with its discipline where one is given, and the
    /// annotations drawn in it where asked (their new ids are given back).</summary>
    public static (Entity Copy, JsonNode Carried) Duplicate(ICommandContext ctx, string id, string? name, string? discipline, bool withDetailing)
    {
        var view = Find(ctx.Model, id) ?? throw new CommandException("There is no such view.");
        if (PaperViews.Is(view)) throw new CommandException("A sheet is not duplicated as a view.");
        var attrs = view.CloneAttrs();
        if (discipline is { Length: > 0 }) attrs["discipline"] = discipline;
        var copy = new Entity(ctx.NewId(), Class, name is { Length: > 0 } ? name : view.Name + " copy", attrs);
        ctx.Add(copy);
        var carried = new JsonArray();
        if (withDetailing)
            foreach (var note in ctx.Model.OfClass("IfcAnnotation").Where(e => e.Str("viewId") == view.Id).ToList())
            {
                var own = note.CloneAttrs();
                own["viewId"] = copy.Id;
                var noteCopy = note with { Id = ctx.NewId(), Attrs = own };
                ctx.Add(noteCopy);
                carried.Add(noteCopy.Id);
            }
        return (copy, carried);
    }

    /// <summary>The project's level marker: its shape and its size in paper mm.</summary>
    public static (string Style, double Size) LevelMark(Entity? project)
    {
        var set = project?.Attrs["viewDefaults"]?["levelMark"];
        var style = (string?)set?["style"] is { } s && LevelMarkStyles.Contains(s) ? s : "open";
        return (style, Json.Number(set?["size"]) is { } size and >= 1 and <= 20 ? size : 3);
    }

    /// <summary>Whether a view turns: plans do; sections and elevations look where they say.</summary>
    public static bool Orientable(Entity view) => view.Str("kind") == "plan";

    /// <summary>Fixes an elevation's or a section's sketch plane at a depth (the stored one, else 0)
    /// and its face's zero along the view.</summary>
    public static Entity FixElevationPlane(ICommandContext ctx, Entity view, double? depth)
    {
        if (view.Str("kind") is not ("elevation" or "section")) throw new CommandException("Only an elevation or a section has a sketch plane.");
        if (depth is { } d && !double.IsFinite(d)) throw new CommandException("A sketch plane's depth is a length.");
        var attrs = view.CloneAttrs();
        attrs["planeDepth"] = Math.Round(depth ?? view.NumOrNull("planeDepth") ?? 0, 6);
        attrs["originX"] = view.NumOrNull("originX") ?? 0;
        var fixedView = view.With(attrs: attrs);
        ctx.Replace(fixedView);
        return fixedView;
    }

    /// <summary>Sets the storeys a 3D view shows (mode, ids, halftone) in its graphics set.</summary>
    public static void SetStoreys3d(ICommandContext ctx, JsonObject a, JsonObject set, Action<JsonObject> write)
    {
        var shown = StoreyDisplay.From(set["storeys"]);
        var mode = (string?)a["mode"] ?? shown.Mode;
        if (!StoreyDisplay.Modes.Contains(mode)) throw new CommandException($"„{mode}” is not home, some or all.");
        var ids = a["ids"] is JsonArray picked ? picked.Select(n => (string?)n).OfType<string>().ToHashSet() : shown.Storeys;
        foreach (var id in ids) Spatial.Require(ctx.Model, id, Spatial.Storey);
        var halftone = a["halftone"] is JsonValue h && h.TryGetValue(out bool fade) ? fade : shown.Halftone;
        set["storeys"] = new StoreyDisplay(mode, ids, halftone).ToJson();
        write(set);
    }

    /// <summary>An edge of a view range from a request: {level, offset}, or an offset alone from the
    /// edge's level (self, above, below or a storey of the model); the edge as it is where the request leaves it out.</summary>
    public static RangeEdge NamedEdge(JsonNode? n, RangeEdge edge, IModelView m)
    {
        switch (n)
        {
            case null: return edge;
            case JsonObject o:
                var level = (string?)o["level"] ?? edge.Level;
                if (level is not ("self" or "above" or "below") && m.Get(level) is not { Class: Spatial.Storey }) throw new CommandException("A range's edge is at self, above, below or a storey.");
                return new RangeEdge(level, o["offset"] is null ? edge.Offset : Json.Number(o["offset"]) ?? throw new CommandException("An edge's offset is a length."));
            default:
                return Json.Number(n) is { } offset ? edge with { Offset = offset } : throw new CommandException("A range's edge is {level, offset} or an offset.");
        }
    }

    /// <summary>The way an elevation or a section looks, in plan; null for other views.</summary>
    public static Vec2? Look(Entity view) => view.Str("kind") switch
    {
        "elevation" => view.Str("direction") switch
        {
            "north" => new Vec2(0, 1), "east" => new Vec2(1, 0), "west" => new Vec2(-1, 0), _ => new Vec2(0, -1),
        },
        "section" => SectionPaths.LineOf(view)?.Look,
        _ => null,
    };

    /// <summary>How far along an elevation's look the model's nearest body stands; null where there is none.</summary>
    public static double? ModelFront(IQueryContext q, Entity view)
    {
        if (Look(view) is not { } d) return null;
        return Bodies(q, view).SelectMany(p => p.Solid.Vertices).Select(v => (double?)Vec2.Dot(v.Xy, d)).Min();
    }

    /// <summary>The key under which faces of a material join, across elements: the material's seam key
    /// where one is given, else the material itself; null without a material.</summary>
    public static string? SeamKeyOf(IModelView m, string? material, string cls, Dictionary<string, string> seamKeys) =>
        material is null ? null : seamKeys.TryGetValue(material, out var key) ? key : m.Get(material)?.Name ?? material;

    /// <summary>A section across an element: the element's name and station under the drawing.</summary>
    public static ViewMark? SectionMarks(ViewContext c, (Vec2 Lo, Vec2 Hi) bounds, double vscale, TextStyle ts)
    {
        if (!AcrossSections.Is(c.View) || c.Model.Get(c.View.Str("across")!) is not { } element) return null;
        var mark = new ViewMark(c.View.Id);
        var at = new Vec2((bounds.Lo.X + bounds.Hi.X) / 2, bounds.Lo.Y - 1.0 * vscale);
        mark.Text(new Zensaren.Drawing.Views.PenText(at, $"{element.Name} · {c.View.Num("station").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}",
            ts.Height, 0, "middle", "top", false, font: ts.Font), "#000000");
        return mark;
    }
}
