using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Drafting: tags, texts and dimensions on views, and their marks.</summary>
public sealed class DraftingModule : IZensarenModule, IViewAnnotations
{
    public string Id => "drafting";
    public string Name => "Drafting";

    public void Register(IModuleRegistry r)
    {
        Tags.Register(r);
        r.Service<IViewAnnotations>(this);
        r.Service<IElementPlacement>(new Cad.AnnotationPlacement());
        r.Command("addText", "Text", AddText);
        r.Command("addDimension", "Dimension", AddDimension);
        r.Command("updateDimension", "Change dimension", UpdateDimension);
    }

    public IEnumerable<ViewMark> Marks(ViewContext c) =>
        Tags.Marks(c).Concat(Texts.Marks(c)).Concat(Dimensions.Marks(c)).Concat(DimensionKinds.Marks(c));

    static JsonArray J(Vec2 p) => new(p.X, p.Y);

    static Entity View(ICommandContext ctx, JsonObject a) =>
        Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("On which view? (viewId)");

    static Vec2 At(JsonObject a, string what) =>
        Args.TryPoint(a["at"]) ?? throw new CommandException($"Where does the {what} stand? (at: [x, y])");

    /// <summary><c>addText {viewId, at, text, angle?, width?, textStyle?, leader?: [[x, y], …]}</c>.</summary>
    static JsonNode AddText(ICommandContext ctx, JsonObject a)
    {
        var view = View(ctx, a);
        if ((string?)a["text"] is not { } text || string.IsNullOrWhiteSpace(text)) throw new CommandException("What does the text say? (text)");
        var attrs = new JsonObject { ["viewId"] = view.Id, ["at"] = J(At(a, "text")), ["text"] = text };
        foreach (var key in new[] { "angle", "width" })
            if (Json.Number(a[key]) is { } v) attrs[key] = v;
        if ((string?)a["textStyle"] is { } style) attrs["textStyle"] = style;
        if (a["leader"] is JsonArray leader)
            attrs["leader"] = new JsonArray([.. leader.Select(p => J(Args.TryPoint(p) ?? throw new CommandException("A leader is its points: [[x, y], …].")))]);
        var e = new Entity(ctx.NewId(), "IfcAnnotation", "Text", attrs, "TEXT");
        ctx.Add(e);
        return new JsonObject { ["id"] = e.Id };
    }

    /// <summary>A linear or aligned dimension's attrs: its points (two or more), the elements they hold
    /// on (<c>refs</c>), the point its line passes (<c>at</c>), and for a linear one the axis it measures.</summary>
    static JsonObject Plain(IModelView m, string viewId, JsonObject a)
    {
        var pts = (a["points"] as JsonArray ?? []).Select(Args.TryPoint).ToList();
        if (pts.Count < 2 || pts.Any(p => p is null)) throw new CommandException("A dimension measures two points or more: points [[x, y], …].");
        var refs = a["refs"] as JsonArray;
        var stations = pts.Select((p, i) => (p!.Value, refs is not null && i < refs.Count && (string?)refs[i] is { } id
            ? m.Get(id) is not null ? new StationRef(id) : throw new CommandException($"There is no {id} to hold the dimension on.") : null)).ToList();
        var attrs = new JsonObject { ["viewId"] = viewId, ["dimKind"] = (string?)a["dimKind"] ?? "linear", ["at"] = J(At(a, "dimension")) };
        Dimensions.Write(attrs, stations, null);
        if ((string?)attrs["dimKind"] == "linear")
        {
            var span = pts[^1]!.Value - pts[0]!.Value;
            var dir = Args.TryPoint(a["dir"]) ?? (Math.Abs(span.X) >= Math.Abs(span.Y) ? new Vec2(1, 0) : new Vec2(0, 1));
            attrs["dir"] = J(dir.Length > 1e-9 ? dir.Normalized() : throw new CommandException("A dimension's direction has a length."));
        }
        else if ((pts[^1]!.Value - pts[0]!.Value).Length < 1e-9) throw new CommandException("An aligned dimension's ends are apart.");
        if ((string?)a["dimStyle"] is { } style) attrs["dimStyle"] = style;
        if (a["offsets"] is JsonArray) Dimensions.WriteOffsets(attrs, [.. Dimensions.OffsetsOf(a, pts.Count - 1)]);
        return attrs;
    }

    /// <summary>What a dimension keeps beside what its kind checks: its typed text, and its own style
    /// overrides (<c>o.*</c>, which the style resolvers read).</summary>
    static void Keep(JsonObject attrs, JsonObject a)
    {
        if ((string?)a["text"] is { Length: > 0 } text) attrs["text"] = text;
        foreach (var (key, v) in a)
            if (key.StartsWith("o.", StringComparison.Ordinal) && v is JsonValue) attrs[key] = v.DeepClone();
    }

    /// <summary><c>addDimension {viewId, dimKind?, …}</c>: a linear or aligned one through its points, or one
    /// of the other kinds through what it measures.</summary>
    static JsonNode AddDimension(ICommandContext ctx, JsonObject a)
    {
        var view = View(ctx, a);
        var attrs = DimensionKinds.Attrs(ctx, view.Id, a) ?? Plain(ctx.Model, view.Id, a);
        Keep(attrs, a);
        var e = new Entity(ctx.NewId(), "IfcAnnotation", "Dimension", attrs, "DIMENSION");
        ctx.Add(e);
        return new JsonObject { ["id"] = e.Id };
    }

    /// <summary><c>updateDimension {id, value?, …}</c>: what is given replaces what the dimension holds, checked
    /// as a new one is; a <c>value</c> drives the circle or arc a radius or diameter holds.</summary>
    static JsonNode UpdateDimension(ICommandContext ctx, JsonObject a)
    {
        var dim = ctx.Model.Get((string?)a["id"] ?? "") is { Class: "IfcAnnotation", PredefinedType: "DIMENSION" } d ? d : throw new CommandException("Which dimension? (id)");
        var given = a.Where(kv => kv.Key is not ("id" or "value" or "viewId")).ToList();
        if (given.Count > 0)
        {
            var merged = dim.CloneAttrs();
            if (merged["levelDecimals"] is { } dec) merged["decimals"] = dec.DeepClone();
            if (merged["levelZeros"] is { } zeros) merged["zeros"] = zeros.DeepClone();
            foreach (var (key, v) in given) merged[key] = v?.DeepClone();
            var viewId = dim.Str("viewId") ?? "";
            var attrs = DimensionKinds.Attrs(ctx, viewId, merged) ?? Plain(ctx.Model, viewId, merged);
            Keep(attrs, merged);
            dim = dim.With(attrs: attrs);
            ctx.Replace(dim);
        }
        if (a["value"] is not null)
            DimensionKinds.Drive(ctx, dim, Json.Number(a["value"]) ?? throw new CommandException("A dimension's value is a number."));
        return new JsonObject { ["id"] = dim.Id };
    }
}
