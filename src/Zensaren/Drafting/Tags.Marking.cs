using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Tags, the piece that places a new tag beside its element and previews a tag type.</summary>
public static partial class Tags
{
    /// <summary>The sides the arrow leaves a tag by: right, top, left, bottom.</summary>
    static readonly Vec2[] Sides = [new(1, 0), new(0, 1), new(-1, 0), new(0, -1)];

    /// <summary>Where the element stands, as a tag keeps it; null for an element with no place.</summary>
    static JsonArray? Spot(IModelView m, string? element, IServices? services = null) =>
        m.Get(element ?? "") is { } e && (TagHold.PointOf(e) ?? FillPoint(m, e, services)) is { } p ? J(p) : null;

    /// <summary>A door's or window's place: the middle of the hole it fills, as the walls' openings give it.</summary>
    internal static Vec2? FillPoint(IModelView m, Entity e, IServices? services) =>
        services?.All<IWallOpenings>().SelectMany(s => s.Openings(m)).FirstOrDefault(o => o.FillId == e.Id) is { } o ? ((o.Left + o.Right) * 0.5).Xy : null;

    /// <summary>A plan point as the view draws it: a section or an elevation writes it across from its line's
    /// start (an elevation's from the origin), at the height given.</summary>
    static Vec2 InView(IModelView m, Entity? view, Vec2 p, double z) => view is not null && Views.Look(view) is { } look
        ? new(Vec2.Dot(p - (view.Str("kind") == "section" ? SectionPaths.LineOf(view)?.Path[0] ?? default : default), new Vec2(look.Y, -look.X)), z)
        : p;

    /// <summary>Adds the tag, placed (where it has no place yet) two paper centimetres off its element on
    /// the side away from its arrow, the leader's end on the element; with <paramref name="allViews"/>
    /// the same tag on every other plan of that storey too.</summary>
    static void AddMark(ICommandContext c, Entity tag, int arrowSide, bool allViews)
    {
        if (arrowSide is < 0 or > 3) throw new CommandException("The arrow leaves the tag at its right (0), top (1), left (2) or bottom (3).");
        var a = tag.CloneAttrs();
        var view = Views.Find(c.Model, tag.Str("viewId") ?? "");
        if (Pt(a["hold"]) is { } hold && a["at"] is not JsonArray)
        {
            var p = InView(c.Model, view, hold, Spatial.StoreyOf(c.Model, tag.Str("element") ?? "")?.Num("elevation") ?? 0);
            a["at"] = J(p - Sides[arrowSide] * (20 * (view?.NumOrNull("scale") ?? 100) / 1000));
            a["end"] = J(p);
        }
        c.Add(tag.With(attrs: a));
        if (!allViews) return;
        foreach (var v in c.Model.OfClass(Views.Class).Where(v => v.Id != view?.Id && v.Str("kind") == "plan" && v.Str("storeyId") == view?.Str("storeyId")))
        {
            var o = (JsonObject)a.DeepClone();
            o["viewId"] = v.Id;
            c.Add(new Entity(c.NewId(), tag.Class, tag.Name, o, tag.PredefinedType));
        }
    }

    /// <summary><c>drafting.tagPreview {tagType | entry, element?, template?, field?}</c>: the lines a tag
    /// of the type writes on the element (else on the first element of the type's classes), and the
    /// size of its box in paper mm.</summary>
    static JsonNode? TagPreviewQ(IQueryContext q, JsonObject a)
    {
        var book = DraftingResources.Book(q.Model);
        var type = a["entry"] is JsonObject entry
            ? Standards.Read(new JsonObject { ["tagTypes"] = new JsonArray(entry.DeepClone()) }).TagTypes.FirstOrDefault()
            : Standards.TagTypeOf(book, (string?)a["tagType"]);
        if (type is null) throw new CommandException("Which tag type? (tagType, or its entry)");
        var e = q.Model.Get((string?)a["element"] ?? "") ?? type.Classes.SelectMany(q.Model.OfClass).FirstOrDefault();
        var tag = new Entity("", "IfcAnnotation", "Tag", new JsonObject { ["template"] = (string?)a["template"], ["field"] = CleanField((string?)a["field"]) }, "TAG");
        var lines = LinesOf(q.Model, tag, e, type, book.Units, e is not null ? ParamFormulas.Quantities(q, e.Id) : null);
        var style = Standards.TextOf(book, type.TextStyle);
        var box = Box("", lines, style, 1, default, null, null, false, "#000000");
        var xs = box.Lines.SelectMany(l => new[] { l.A.X, l.B.X }).ToList();
        var ys = box.Lines.SelectMany(l => new[] { l.A.Y, l.B.Y }).ToList();
        return new JsonObject
        {
            ["sample"] = e is null ? null : new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["class"] = e.Class },
            ["shape"] = type.Shape, ["lines"] = new JsonArray([.. lines]),
            ["textHeight"] = style.Height, ["bold"] = style.Bold,
            ["width"] = Math.Round(xs.Max() - xs.Min(), 3), ["height"] = Math.Round(ys.Max() - ys.Min(), 3),
        };
    }
}
