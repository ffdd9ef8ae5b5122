using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The structure module: columns, beams and pad and strip footings, their bodies and quantities,
/// the commands that lay them (those the linework converters propose), and the sweeps the IFC export takes.</summary>
public sealed class StructureModule : IZensarenModule
{
    public string Id => "structure";
    public string Name => "Structure";

    public void Register(IModuleRegistry r)
    {
        r.Geometry("IfcColumn", (e, m, s) => StoredBodies.Has(e) ? StoredBodies.Geometry(e, m, s) : Columns.Geometry(e, m, s));
        r.Quantities("IfcColumn", Columns.Quantities);
        r.Geometry("IfcBeam", (e, m, s) => StoredBodies.Has(e) ? StoredBodies.Geometry(e, m, s) : Beams.Geometry(e, m, s));
        r.Quantities("IfcBeam", Beams.Quantities);
        r.Geometry("IfcFooting", (e, m, s) => e.PredefinedType == "STRIP_FOOTING" ? StripFootings.Geometry(e, m, s) : PadFootings.Geometry(e, m, s));
        r.Quantities("IfcFooting", (e, g, m) => e.PredefinedType == "STRIP_FOOTING" ? StripFootings.Quantities(e, g, m) : PadFootings.Quantities(e, g, m));
        r.Service<IIfcSweptBodies>(new FrameIfcBodies());
        r.Service<IIfcRecognizer>(new ForeignMembers());
        r.Service<IElementPlacement>(new MemberPlacement());
        r.Service<IPolylinePieces>(new BeamPieces());

        r.Command("structure.addColumn", "Column", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            var at = Place.P(a, "x", "y");
            var section = SectionOf(a);
            var type = Place.TypeFor(ctx, a, "IfcColumnType",
                () => Columns.CreateType(ctx, null, section ?? Section.Rectangle(0.3, 0.3), null, MaterialOf(a) ?? "Reinforced concrete"), Fits(section, ctx, a));
            var attrs = new JsonObject { ["at"] = Place.Json2(at), ["rotation"] = Json.Number(a["rotation"]) ?? 0 };
            if (Json.Number(a["height"]) is { } h)
                attrs["height"] = h > 0 ? h : throw new CommandException("A column's height is more than nothing.");
            if (Json.Number(a["baseOffset"]) is { } b) attrs["baseOffset"] = b;
            return Add(ctx, storey, type, "IfcColumn", "COLUMN", a, attrs);
        });

        r.Command("structure.addBeam", "Beam", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            var curve = CurveOf(a, "A beam");
            var section = SectionOf(a);
            var type = Place.TypeFor(ctx, a, "IfcBeamType",
                () => Beams.CreateType(ctx, "", section ?? Section.Rectangle(0.3, 0.5), MaterialOf(a) ?? "Reinforced concrete"), Fits(section, ctx, a));
            var attrs = Ends(curve);
            if (Json.Number(a["topOffset"]) is { } off) attrs["topOffset"] = off;
            return Add(ctx, storey, type, "IfcBeam", "BEAM", a, attrs);
        });

        r.Command("structure.addPadFooting", "Pad footing", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            var at = Place.P(a, "x", "y");
            var step = new PadStep(Size(a, "length", 1.2), Size(a, "width", 1.2), Size(a, "height", 0.5));
            var sized = a["length"] is not null || a["width"] is not null || a["height"] is not null;
            var type = Place.TypeFor(ctx, a, "IfcFootingType",
                () => PadFootings.CreateType(ctx, $"PF {step.Length * 100:0}×{step.Width * 100:0}", [step], -step.Height, "Reinforced concrete"),
                t => t.PredefinedType == "PAD_FOOTING" && (!sized || PadFootings.Steps(t) is [var s] && s == step));
            var attrs = new JsonObject { ["at"] = Place.Json2(at), ["rotation"] = Json.Number(a["rotation"]) ?? 0 };
            if (Json.Number(a["offset"]) is { } off) attrs["offset"] = off;
            return Add(ctx, storey, type, "IfcFooting", "PAD_FOOTING", a, attrs);
        });

        r.Command("structure.addStripFooting", "Strip footing", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            var curve = CurveOf(a, "A strip footing");
            var (width, height) = (Size(a, "width", 0.6), Size(a, "height", 0.4));
            var sized = a["width"] is not null || a["height"] is not null;
            var type = Place.TypeFor(ctx, a, "IfcFootingType",
                () => StripFootings.CreateType(ctx, $"SF {width * 100:0}×{height * 100:0}", width, height, -height, "Reinforced concrete"),
                t => t.PredefinedType == "STRIP_FOOTING" && (!sized || StripFootings.Size(t) == (width, height)));
            var attrs = Ends(curve);
            if (Json.Number(a["offset"]) is { } off) attrs["offset"] = off;
            return Add(ctx, storey, type, "IfcFooting", "STRIP_FOOTING", a, attrs);
        });
    }

    /// <summary>The section asked for, if one is: refused when it is not one that a member can have.</summary>
    private static Section? SectionOf(JsonObject a) => a["section"] is null ? null
        : Section.From(a["section"]) ?? throw new CommandException(
            "A section is a rectangle {kind, width, depth}, a circle {kind, diameter}, a polygon {kind, diameter, sides}, an I {kind, width, depth, web, flange} or a box {kind, width, depth, web}, in metres.");

    /// <summary>A type fits a section asked for when it has that very section; without one, any type does.</summary>
    private static Func<Entity, bool>? Fits(Section? s) => s is null ? null
        : t => Section.From(t.Attrs["section"])?.ToJson().ToJsonString() == s.ToJson().ToJsonString();

    /// <summary>The material a member is asked in, by its name (a class such as „Concrete C30/37” or „Steel S355” gives the analysis its values).</summary>
    private static string? MaterialOf(JsonObject a) => ((string?)a["material"])?.Trim() is { Length: > 0 } m ? m : null;

    /// <summary>A type fits the section and the material asked for, each when asked.</summary>
    private static Func<Entity, bool>? Fits(Section? s, ICommandContext ctx, JsonObject a) => MaterialOf(a) is not { } material ? Fits(s)
        : t => (Fits(s)?.Invoke(t) ?? true) && string.Equals(ctx.Model.Get(t.Str("material") ?? "")?.Name, material, StringComparison.OrdinalIgnoreCase);

    private static double Size(JsonObject a, string key, double fallback) =>
        Json.Number(a[key]) is not { } v ? fallback : v > 0 ? v : throw new CommandException($"The {key} is more than nothing.");

    /// <summary>The line a member runs along: x1, y1 to x2, y2, an arc where x3, y3 names a point on it.</summary>
    private static PathCurve CurveOf(JsonObject a, string what)
    {
        var (p, q) = (Place.P(a, "x1", "y1"), Place.P(a, "x2", "y2"));
        if ((q - p).Length < 0.001) throw new CommandException($"{what} needs two ends apart.");
        return Bands.Through(p, q, a["x3"] is null ? null : Place.P(a, "x3", "y3"));
    }

    private static JsonObject Ends(PathCurve c)
    {
        var o = new JsonObject { ["start"] = Place.Json2(c.A), ["end"] = Place.Json2(c.B) };
        if (c.IsArc) o["rise"] = Math.Round(c.Rise, 9);
        return o;
    }

    /// <summary>The new member on its storey, of its type, named as asked or after its type.</summary>
    private static JsonNode Add(ICommandContext ctx, Entity storey, Entity type, string cls, string predefined, JsonObject a, JsonObject attrs)
    {
        var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : type.Name;
        var e = new Entity(ctx.NewId(), cls, name, attrs, predefined);
        ctx.Add(e);
        Spatial.Contain(ctx, storey.Id, e.Id);
        ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
        return new JsonObject { ["id"] = e.Id, ["typeId"] = type.Id };
    }
}
