/*
 * Places entourage items (people, vehicles, street furniture) as boxes standing on the ground. The
 * addEntourage command checks the kind and stores the point, rotation and any height, offset and
 * colour. Geometry reads them back and sizes the box from the kind KindOf resolves. The command
 * accepts a kind found either in the catalogue or as a project kind element. KindOf looks for the
 * project element first, so a project kind whose id matches a catalogue key takes its place.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Entourage: people, vehicles and street furniture that bring a site to life, each a kind
/// from the catalogue (or the project's own ZensarenEntourageKind) standing on the ground.</summary>
public static class Entourage
{
    public const string Class = "ZensarenEntourage";
    public const string KindClass = "ZensarenEntourageKind";

    public static readonly string[] Categories = ["people", "vehicles", "furniture", "lighting"];

    public sealed record Kind(string Key, string Label, string Category, double Height, double Width, string Color);

    public static readonly IReadOnlyList<Kind> Kinds =
    [
        new("person", "Person", "people", 1.75, 0.5, "#8a8f98"), new("child", "Child", "people", 1.2, 0.4, "#8a8f98"),
        new("cyclist", "Cyclist", "people", 1.8, 0.6, "#8a8f98"), new("car", "Car", "vehicles", 1.5, 1.8, "#6d7b8d"),
        new("van", "Van", "vehicles", 2.2, 2.0, "#6d7b8d"), new("bench", "Bench", "furniture", 0.8, 0.6, "#9a7b5a"),
        new("bin", "Bin", "furniture", 1.0, 0.5, "#4a5a4a"), new("lamp", "Street lamp", "lighting", 5, 0.3, "#5a5f66"),
    ];

    /// <summary>The element's kind: the project's own by id, else the catalogue's by key, else a person.</summary>
    private static Kind KindOf(Entity e, IModelView m)
    {
        string key = e.Str("kind") ?? "person";
        // A project kind's missing fields fall back to defaults like the catalogue's person, but
        // it has its own default colour.
        if (m.Get(key) is { Class: KindClass } own)
            return new(own.Id, own.Name, own.Str("category") ?? "people", own.NumOrNull("height") ?? 1.75, own.NumOrNull("width") ?? 0.5, own.Str("color") ?? "#9aa3ad");
        // A key found in neither place, such as a kind element no longer in the model, falls back
        // to Kinds[0], the person.
        return Kinds.FirstOrDefault(k => k.Key == key) ?? Kinds[0];
    }

    /// <summary>A standing box as wide as the kind (a car twice as long), turned by its rotation; in plan its footprint.</summary>
    public static ElementGeometry? Geometry(Entity e, IModelView m)
    {
        // Returns null, so no geometry at all, when "at" is missing, has fewer than two entries or
        // holds a non-number.
        if (e.Attrs["at"] is not JsonArray { Count: >= 2 } at || Json.Number(at[0]) is not { } x || Json.Number(at[1]) is not { } y) return null;
        var k = KindOf(e, m);
        var c = new Vec2(x, y);
        // The element's own height overrides the kind's. For vehicles the half-length is 2.4 times
        // the half-width, so a car 1.8 wide gives w = 0.9 and l = 2.16, a box 4.32 long.
        double h = e.NumOrNull("height") ?? k.Height, w = k.Width / 2, l = k.Category == "vehicles" ? w * 2.4 : w;
        double turn = (e.NumOrNull("rotation") ?? 0) * Math.PI / 180;
        // Rotation is stored in degrees. ux runs along the item's length, and uy across it.
        Vec2 ux = new(Math.Cos(turn), Math.Sin(turn)), uy = ux.Perp;
        // The rectangle's four corners, taken in turn around the centre c.
        Vec2[] foot = [c - ux * l - uy * w, c + ux * l - uy * w, c + ux * l + uy * w, c - ux * l + uy * w];
        // The ground is sampled once, under the centre, so the whole box stands level at that
        // height plus the optional offset.
        double z = SiteGround.At(m, c) + (e.NumOrNull("offset") ?? 0);
        // If the extrusion fails, the plan footprint is dropped too. An element colour overrides
        // the kind's colour.
        return Prism.ExtrudeFootprint(foot, [], z, h, "entourage") is { } s
            ? new ElementGeometry([new GeometryPart(k.Label, e.Str("color") ?? k.Color, s, null, "body")], [new PlanItem("entourage", true, foot)]) : null;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("addEntourage", "Entourage", (ctx, a) =>
        {
            Vec2 p = Args.Point(a, "x", "y");
            string kind = (string?)a["kind"] ?? "person";
            // The kind string is stored exactly as given; a project kind is therefore referenced
            // by its element id.
            if (!Kinds.Any(k => k.Key == kind) && ctx.Model.Get(kind) is not { Class: KindClass })
                throw new CommandException("Which kind? One of the catalogue's, or the project's own.");
            // The storey is resolved before anything is added, so a failure here leaves the model
            // untouched.
            string storey = SiteCommands.StoreyId(ctx.Model, a);
            // Rotation is always stored, as 0 when not given. Height and offset are stored only
            // when numeric, so without them the kind's height and zero offset apply.
            var attrs = new JsonObject { ["kind"] = kind, ["at"] = new JsonArray(p.X, p.Y), ["rotation"] = Json.Number(a["rotation"]) ?? 0 };
            foreach (var key in new[] { "height", "offset" }) if (Json.Number(a[key]) is { } v) attrs[key] = v;
            if ((string?)a["color"] is { } color) attrs["color"] = color;
            // A blank or missing name becomes the kind key, which for a project kind is its id.
            var e = new Entity(ctx.NewId(), Class, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : kind, attrs);
            ctx.Add(e);
            Spatial.Contain(ctx, storey, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });
    }
}
