using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>
/// Tags -- IfcAnnotation/TAG. A tag spells its text from its element (a "field") and is laid
/// on its view as a box, an elbow or a symbol, with an optional leader to the element.
/// </summary>
public static partial class Tags
{
    /// <summary>A tag's text in field <paramref name="field"/>; a blank field reads as the
    /// element's mark.</summary>
    public static string Text(IModelView m, Entity e, string field, string units = "mm", Func<string, double?> more = null)
        => TagText.Value(m, e, string.IsNullOrWhiteSpace(field) ? "mark" : field, null,
            units, more);

    /// <summary>A typed field with its wire spelling's wrapper off (what a tag line stores);
    /// null when nothing is there.</summary>
    public static string CleanField(string field) { var t = field?.Trim().TrimStart('{').TrimEnd('}').Trim(); return t is { Length: > 0 } ? t : null; }

    /// <summary>True for an opening tag on a door or window in plan -- the opening's plan
    /// box already carries that mark, so the opening isn't marked twice.</summary>
    public static bool IsOpeningMarker(Zensaren.Drawing.TagType type, Entity e, string viewKind)
        => viewKind == "plan" && type?.Shape == "opening" && e?.Class is "IfcDoor" or "IfcWindow";

    /// <summary>Where a leader's arrow belongs when its element has no attached tag to say
    /// otherwise: the centre of the element's drawn extent -- so a tag-only leader points
    /// AT the element, not at wherever its view box landed.</summary>
    internal static Vec2? Anchor(ViewDrawing d, string element)
    {
        var p = d.Cuts.Where(q => q.Element == element).SelectMany(q => q.Loops.SelectMany(l => l))
            .Concat(d.Lines.Where(l => l.Element == element).SelectMany(l => new[] { l.A, l.B })).ToList();
        // This is the midpoint of the bounding box of all cut and line points, not their average.
        // With no drawn geometry there is no anchor, and the leader falls back to no end.
        return p.Count == 0 ? null : new Vec2((p.Min(q => q.X) + p.Max(q => q.X)) / 2, (p.Min(q => q.Y) + p.Max(q => q.Y)) / 2);
    }

    static Vec2? Pt(JsonNode n) => n is JsonArray a && a.Count >= 2 && Zensaren.Model.Json.Number(a[0]) is { } x && Zensaren.Model.Json.Number(a[1]) is { } y ? new Vec2(x, y) : null;
    static JsonArray J(Vec2 p) => new() { p.X, p.Y };

    /// <summary>The tag's lines -- its own template, else the type's, else its field.
    /// A missing element still shows a "?" -- the tag leaves things readable.</summary>
    public static IReadOnlyList<string> LinesOf(IModelView m, Entity tag, Entity e, Zensaren.Drawing.TagType type, string units,
        Func<string, double?> more = null)
    {
        // A missing element short-circuits before any template is read, so a tag is never empty.
        if (e is null) return new[] { "?" };
        // An empty template on the tag counts as none, so the type's template applies.
        var template = tag.Str("template") is { Length: > 0 } t ? t : type?.Template;
        var lines = (template is null
                ? new[] { Text(m, e, tag.Str("field") ?? "mark", units, more) ?? "" }
                : TagText.Lines(template, m, e, null, units, more))
            .Where(l => l.Length > 0).ToList();
        // Lines that are blank after templating are dropped. If all of them drop, "?" is shown so
        // the box still has a width.
        return lines.Count > 0 ? lines : new[] { "?" };
    }

    /// <summary>Where a leader line leaves a tag box of half-width <paramref name="halfW"/>
    /// and half-height <paramref name="halfH"/> on its way to <paramref name="toward"/>: the
    /// side the direction favours, at the basepoint's height/across -- straight out of the
    /// side, so a swung tag's knee never throws the line back across the drawing.</summary>
    static Vec2 Leaves(Vec2 at, double halfW, double halfH, Vec2 toward)
    {
        // Each axis distance is scaled by the box half on that axis, so the side is picked by the
        // box's proportions and not by raw distance. A zero halfW or halfH would divide by zero.
        var dx = Math.Abs(toward.X - at.X) / halfW;
        var dy = Math.Abs(toward.Y - at.Y) / halfH;
        // On a tie the top or bottom side wins. A target at the basepoint itself gives Sign 0,
        // which returns the basepoint.
        return dx > dy ? new(at.X + Math.Sign(toward.X - at.X) * halfW, at.Y)
                       : new(at.X, at.Y + Math.Sign(toward.Y - at.Y) * halfH);
    }

    /// <summary>An elbow tag's data: its knee, its head, the side it shelves to, and the
    /// leader's end when it has one.</summary>
    internal static JsonObject ElbowData(Vec2 knee, Vec2 head, int side, bool leader, Entity e, Vec2? end)
    {
        var d = new JsonObject { ["at"] = J(knee), ["knee"] = J(knee), ["head"] = J(head),
            ["side"] = side, ["leader"] = leader, ["of"] = e?.Id, ["shape"] = "elbow" };
        if (leader && end is { } p) d["end"] = J(p);
        return d;
    }

    /// <summary>A straight-sided tag's laid form -- its box's outline and text, swung about
    /// the basepoint, and its leader when the leader reaches beyond the box.</summary>
    internal static ViewMark Box(string id, IReadOnlyList<string> lines, TextStyle style, double mm, Vec2 at,
        Vec2? end, Vec2? elbow, bool shaped, string color, double angle = 0)
    {
        var swung = new Turn(at, angle);
        var height = style.Height * mm;
        // Box height: each line takes 1.5 text heights plus half a height of padding, halved. Two
        // lines at a 2.5 height give (7.5 + 1.25) / 2 = 4.375.
        var halfH = (lines.Count * 1.5 * height + 0.5 * height) / 2;
        // Box width guesses 0.62 of a height per character plus one height of margin, halved. The
        // Max(1, …) keeps an empty line from giving a zero width. Eight characters at a 2.5 height
        // give (12.4 + 2.5) / 2 = 7.45.
        var halfW = (Math.Max(1, lines.Max(l => l.Length)) * height * 0.62 + height) / 2;
        var mark = new ViewMark(id);
        var corners = new[] { at + new Vec2(-halfW, -halfH), at + new Vec2(halfW, -halfH), at + new Vec2(halfW, halfH), at + new Vec2(-halfW, halfH) };
        mark.Polyline(corners.Select(swung.P).ToArray(), true, "TAG", Pens.Default.Overhead, color);
        for (var i = 0; i < lines.Count; i++)
            mark.Text(swung.Text(new Vec2(at.X, at.Y + halfH - height / 4 - 1.5 * height * (i + 0.5)), lines[i], style, "middle", "middle"), color);
        var data = new JsonObject { ["at"] = J(at), ["leader"] = end is not null, ["shape"] = "straight" };
        if (end is { } p)
        {
            // An authored leader (shaped) is always drawn. Otherwise "from", "end" and the end
            // snap are left out of the data, even though "leader" stays true.
            if (shaped || (p - at).Length > halfH * 1.5)    // a leader shorter than the tag's own reach isn't drawn
            {
                // Leaves works in the box's unswung frame, so the target is turned back by the
                // box's angle first and the exit point is swung out again afterwards. The leg
                // heads for the elbow when there is one, else for the end.
                var from = swung.P(Leaves(at, halfW, halfH, swung.Inv(elbow ?? p)));
                mark.Polyline(elbow is { } b ? new[] { from, b, p } : new[] { from, p }, false, "TAG", Pens.Default.Overhead, color);
                mark.Polyline(ViewMark.Circle(p, height / 5), true, "TAG", Pens.Default.Seen, color); // the leader's end dot
                data["from"] = J(from); data["end"] = J(p);
                if (elbow is { } k) data["elbow"] = J(k);
                mark.Snaps.Add(p);
            }
        }
        mark.Data = data;
        mark.Snaps.Add(at);
        return mark;
    }

    /// <summary>An element's measured direction on the sheet, degrees: a plan element's own
    /// start/end frame; else its longest drawn edge on this view -- null when nothing reads
    /// a direction.</summary>
    internal static double? DirectionOf(ViewContext c, Entity e)
    {
        if (e is null) return null;
        // The start/end frame applies only in plan and only when both points are arrays. Every
        // other view falls back to the drawn edges.
        if (c.Kind == "plan" && e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray
            && Dimensions.Frame(e) is { } f) return Math.Atan2(f.Item2.Y, f.Item2.X) * 180 / Math.PI;
        // Every loop edge, including the closing edge from the last point back to the first,
        // competes with the element's drawn lines for the longest span.
        var spans = c.Drawing.Cuts.Where(p => p.Element == e.Id).SelectMany(p => p.Loops.SelectMany(l => l.Select((q, i) => (q, l[(i + 1) % l.Length])))).Concat(
            c.Drawing.Lines.Where(l => l.Element == e.Id).Select(l => (l.A, l.B))).ToList();
        if (spans.Count == 0) return null;
        var (a, b) = spans.MaxBy(s => (s.Item2 - s.Item1).Length);
        // A zero-length longest span has no direction, so it reads as null and not as 0°.
        return (b - a).Length < 1e-9 ? null : Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
    }

    /// <summary>The turn a tag actually wears: its own, read upright and turned by the
    /// element when it aligns with the element.</summary>
    internal static double AngleOf(ViewContext c, Entity tag, Entity e)
    {
        var rotation = tag.NumOrNull("rotation") ?? 0;
        var aligned = tag.Attrs["align"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        // The element's direction is added before Readable, so an aligned tag is flipped upright
        // as a whole. An element with no readable direction adds 0.
        return Turn.Readable(rotation + (aligned ? DirectionOf(c, e) ?? 0 : 0));
    }

    /// <summary>A tag's angle data, given where its text block is written: the turn and
    /// where the drag handle sits beside that block -- and where the element's own
    /// direction is, for a tag that aligns with it.</summary>
    internal static void AngleData(JsonObject data, Entity tag, Entity e, ViewContext c, Vec2 centre, double reach)
    {
        var angle = AngleOf(c, tag, e);
        data["angle"] = Math.Round(angle, 4); data["centre"] = J(centre);
        // The turn handle sits at distance "reach" straight up from the centre, turned by the
        // tag's angle. It is converted from degrees to radians here, so it tracks the text block.
        data["turn"] = J(centre + new Turn(new Vec2(), angle * Math.PI / 180).V(new(0, reach)));
        if (tag.Attrs["align"] is JsonValue av && av.TryGetValue<bool>(out var b) && b)
        { data["align"] = true; data["base"] = Math.Round(DirectionOf(c, e) ?? 0, 4); }
    }

    /// <summary>A symbol tag's laid form: the symbol drawn at its spot, plus the leader --
    /// the same straight leader as the text tags'.</summary>
    static ViewMark SymbolTag(ViewContext c, Entity t, Entity e, (SymbolDrawing D, SymbolXf X) laid, Vec2 at, double rad, string color, bool leaderOn, Vec2? end, Vec2? elbow)
    {
        var mark = new ViewMark(t.Id);
        var (basepoint, hw, hh) = TagSymbols.Into(c, mark, laid, at, rad, "TAG", color);
        var swung = new Turn(at, rad);
        var data = new JsonObject { ["at"] = J(at), ["leader"] = leaderOn, ["shape"] = "straight", ["of"] = e.Id, ["symbol"] = true };
        var shaped = t.Attrs["end"] is JsonArray || elbow is not null;
        // a leader shorter than the symbol's reach isn't drawn, unless its path was authored
        if (leaderOn && end is { } p && (shaped || (swung.Inv(p) - basepoint).Length > Math.Max(hw, hh) * 1.2))
        {
            var from = swung.P(Leaves(basepoint, hw, hh, swung.Inv(elbow ?? p)));
            mark.Polyline(elbow is { } b ? new[] { from, b, p } : new[] { from, p }, false, "TAG", Pens.Default.Overhead, color);
            mark.Polyline(ViewMark.Circle(p, c.Mm * 0.5), true, "TAG", Pens.Default.Seen, color);
            data["from"] = J(from); data["end"] = J(p);
            if (elbow is { } k) data["elbow"] = J(k);
            mark.Snaps.Add(p);
        }
        mark.Data = data;
        // AngleData runs after mark.Data is set, so it writes into the same object the mark
        // carries.
        AngleData(data, t, e, c, swung.P(basepoint), hh + 3.75 * c.Mm);
        mark.Snaps.Add(at);
        return mark;
    }

    /// <summary>A tag's authored leader shape, or null when the data carries none.</summary>
    static string LeaderShape(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s is "straight" or "elbow" ? s : null;

    /// <summary>Every TAG annotation's laid form on this view. An opening's plan marker is
    /// already on its plan box -- not marked twice. A tag its rules switch off is ghosted.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var t in c.Model.OfClass("IfcAnnotation").Where(x => x.PredefinedType == "TAG" && x.Str("viewId") == c.View.Id))
        {
            var e = c.Model.Get(t.Str("element") ?? "");
            var type = Zensaren.Platform.TagRules.TypeOf(c.Model, c.Book, t, e);
            // A skipped opening marker yields nothing, not even a ghost.
            if (IsOpeningMarker(type, e, c.Kind)) continue;
            var mark = Mark(c, t, e, type);
            // A tag switched off is still laid, then ghosted, so it keeps its place and handles.
            yield return Zensaren.Platform.TagRules.Off(t) ? Zensaren.Platform.TagRules.Ghost(mark, c.Mm) : mark;
        }
    }

    /// <summary>One tag's laid form on this view.</summary>
    static ViewMark Mark(ViewContext c, Entity t, Entity e, Zensaren.Drawing.TagType type)
    {
        var p = Dimensions.ParamsOf(t);
        if (type is not null && p["textStyle"] is null) p["textStyle"] = type.TextStyle;
        // The type's style is only filled in when the tag's params have none, so the tag's own
        // style still wins.
        var style = Standards.ResolveText(c.Book, p);                           // the tag's own text style still beats the type's
        // a tag's points follow its element as the element moves
        var follow = TagHold.Follow(c.Model, t, e, c.Frame.Right, c.Frame.Up, c.Kind == "plan", c.Geometry, c.Services);
        // Without a follow function the points stay where they were stored.
        Vec2? Followed(Vec2? a) => a is { } p && follow is not null ? follow(p) : a;
        // Build-up tags leave here, before any at, lines or leader are worked out, so none of that
        // applies to them.
        if (type?.Shape == "buildup") return BuildupTags.Mark(c, t, e, type, style, follow);
        var at = Followed(Pt(t.Attrs["at"])) ?? new(0, 0);                      // the basepoint: where the tag's laid place holds it
        var swing = AngleOf(c, t, e) * Math.PI / 180;                           // its turn, read upright, in radians
        var lines = LinesOf(c.Model, t, e, type, c.Book.Units, c.Query is { } q && e is not null ? ParamFormulas.Quantities(q, e.Id) : null);
        var color = e is not null ? style.Color ?? "#000000" : "#c0392b";       // red: a tag whose element is gone
        // A leader is on unless "leader" is a readable false. A missing or non-bool value both
        // count as on.
        var leaderOn = (t.Attrs["leader"] as JsonValue) is not { } lv || !lv.TryGetValue<bool>(out var ll) || ll;
        // A symbol tag needs an element and a symbol that lays. Otherwise it falls through to an
        // elbow or box tag.
        if (type?.Symbol is { } sym && e is not null && TagSymbols.Lay(c, sym, at, swing, e) is { } laid)
            return SymbolTag(c, t, e, laid, at, swing, color, leaderOn, Followed(Pt(t.Attrs["end"])) is { } pe ? pe : Anchor(c.Drawing, e.Id), Followed(Pt(t.Attrs["elbow"])));
        // the leader's shape: the tag's own, else its type's
        if (TagLeaders.ShapeOf(t, type) == "elbow")
        {
            var end0 = Followed(Pt(t.Attrs["end"])) ?? (e is null ? null : Anchor(c.Drawing, e.Id));
            var (mk, knee, side) = TagLeaders.Plain(t.Id, lines, style, type, c.Mm, at, end0, leaderOn, color, swing);
            mk.Data = ElbowData(at, knee, side, leaderOn, e, end0);
            // This reach uses a 1.7 line pitch and 2 heights of padding, which is not Box's 1.5
            // and 0.5, plus a further 1.5 heights of clearance.
            AngleData(mk.Data, t, e, c, knee, (lines.Count * 1.7 * style.Height * c.Mm + 2 * style.Height * c.Mm) / 2 + 1.5 * style.Height * c.Mm);
            if (leaderOn && end0 is { } pe) mk.Snaps.Add(pe);
            mk.Snaps.Add(at);
            return mk;
        }
        var end = Followed(Pt(t.Attrs["end"])) ?? (e is null ? null : Anchor(c.Drawing, e.Id));
        var elbow = Followed(Pt(t.Attrs["elbow"]));             // the leader's elbow, wherever it was dragged
        var drawn = Box(t.Id, lines, style, c.Mm, at, leaderOn ? end : null, elbow,
            (t.Attrs["end"] is JsonArray || elbow is { }), color, swing);
        drawn.Data["of"] = e?.Id;                                // the element the tag reads
        AngleData(drawn.Data, t, e, c, at, (lines.Count * 1.5 * style.Height * c.Mm + 0.5 * style.Height * c.Mm) / 2 + 1.5 * style.Height * c.Mm);
        // This overwrites Box's value, which is false whenever the end is missing, with the tag's
        // own switch.
        drawn.Data["leader"] = leaderOn;
        return drawn;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("addTag", "Tag", (c, a) =>
        {
            var modelView = c.Model;
            var kind = (string)a["kind"] ?? "tag";
            var field = Tags.CleanField((string)a["field"]);
            var tag = new Entity(c.NewId(), "IfcAnnotation", "Tag", new()
            {
                ["viewId"] = (Views.Find(modelView, (string)a["viewId"] ?? "") ?? throw new CommandException("On which view? (viewId)")).Id,
                ["at"] = a["at"]?.DeepClone(),
                ["hold"] = Spot(modelView, (string)a["element"], c.Services),
                ["element"] = (string)a["element"],
                ["kind"] = kind,
                ["matching"] = (string)a["matching"],
                ["field"] = field,
                ["data"] = (JsonObject)a["data"] ?? new JsonObject(),
                ["textStyle"] = (string)a["styleId"],
                ["role"] = (string)a["role"],
            }, "TAG");
            // Only a typed field looks up the booked set to see whether this kind already has a
            // remembered field.
            var booked = field is not null ? modelView.Get(Set.Booked(modelView)) : null;
            var remembered = booked?.Attrs["items"] is JsonObject wi ? wi[kind] : null;
            // With no field remembered for the kind, the tag goes through AddMark with its arrow
            // side (the right where none is given) and view spread. Otherwise it is only placed
            // beside its element where it has no place yet.
            if (remembered is null && field is not null)
                AddMark(c, tag, (int?)a["arrowSide"] ?? 0, (bool?)a["allViews"] ?? false);
            else
                AddMark(c, tag, (int?)a["arrowSide"] ?? 0, false);

            // A typed field is always remembered for the kind, whichever path added the tag.
            if (field is not null) Setting.Remember(c, booked, Artist.Member(kind), field);
            return new JsonObject { ["id"] = tag.Id };
        });

        r.Command("updateTag", "Change tag", (c, a) =>
        {
            var modelView = c.Model;
            var e = modelView.Get((string)a["id"] ?? "") ?? throw new CommandException("Which tag?");
            var kind = a["kind"] is { } k ? (string)k : e.Str("kind") ?? "tag";
            var ags = e.Str("ags");
            // The edit goes into a deep copy that keeps the id and name, so the old entity stays
            // intact for the kind comparison below.
            var next = e.With(attrs: (JsonObject)e.Attrs.DeepClone());
            // Any argument but the id is written through. A null argument stores null rather than
            // removing the key.
            foreach (var (key, v) in a) if (key != "id") next.Attrs[key] = v is null ? null : v.DeepClone();
            // The AGS code is only filled in when the tag had none before the edit, so it is never
            // overwritten.
            if (ags is null && Zensaren.Platform.AgsClassification.CodeOf(next) is { } code) next.Attrs["ags"] = code;
            c.Replace(next);
            // a change of kind makes the field this tag now shows the one remembered for that kind
            if (a.ContainsKey("kind") && e.Str("kind") != kind)
            {
                var booked = modelView.Get(Set.Booked(modelView));
                var remembered = booked?.Attrs["items"] is JsonObject wi ? (string)wi[kind] : null;
                // The tag's current field is remembered for the new kind only when one is already
                // recorded and it differs.
                if (remembered is not null && next.Str("field") != remembered) Setting.Remember(c, booked, Artist.Member(kind), next.Str("field"));
            }

            return new JsonObject { ["id"] = next.Id };
        });

        // a build-up tag's preview: its laid text, each entry's mid, and the sample's layers
        r.Query("drafting.buildupPreview", (q, a) =>
        {
            var book = DraftingResources.Book(q.Model);
            var entry = a["entry"] as JsonObject;
            var type = entry is null
                ? Standards.TagTypeOf(book, (string)a["tagType"] ?? Standards.DefaultBuildupTag.Id)
                : Standards.Read(new JsonObject { ["tagTypes"] = new JsonArray(entry.DeepClone()) }).TagTypes.FirstOrDefault();
            type ??= Standards.DefaultBuildupTag;
            // With no element or type named, the first wall type with a build-up is sampled, then
            // the first slab type.
            var e = q.Model.Get((string)a["element"] ?? (string)a["type"] ?? "")
                ?? q.Model.OfClass("IfcWallType").FirstOrDefault(x => Zensaren.Platform.BuildUps.OfType(q.Model, x) is not null)
                ?? q.Model.OfClass("IfcSlabType").FirstOrDefault(x => Zensaren.Platform.BuildUps.OfType(q.Model, x) is not null);
            if (e is null) return new JsonObject { ["texts"] = new JsonArray(), ["width"] = 0, ["height"] = 0 };
            // Type classes read the build-up from the type. Instances resolve it through the
            // services.
            var up = e.Class.EndsWith("Type", StringComparison.Ordinal) ? Zensaren.Platform.BuildUps.OfType(q.Model, e) : Zensaren.Platform.BuildUps.Of(q.Model, e, q.Services);
            var content = up is not null ? BuildupText.Content(q.Model, e, type, book.Units, q.Services, up) : null;
            var style = Standards.TextOf(book, type.TextStyle);
            // With no build-up, a lone "?" is laid so the preview still has a size.
            var lay = BuildupText.Lay(content ?? new(new[] { "?" }, Array.Empty<BuildupEntry>(), Array.Empty<string>(), false), style.Height, style.Bold, type.BulletOrDefault,
                type.WidthOrDefault);
            return new JsonObject
            {
                ["sample"] = new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["class"] = e.Class },
                ["stack"] = up?.Stack ?? false, ["height"] = Math.Round(lay.Height, 3), ["width"] = Math.Round(lay.Width, 3),
                ["textHeight"] = style.Height, ["bold"] = style.Bold,
                ["texts"] = new JsonArray(lay.Texts.Select(x => (JsonNode)new JsonObject
                {
                    ["x"] = Math.Round(x.X, 3), ["y"] = Math.Round(x.Y, 3), ["text"] = x.Text, ["role"] = x.Role,
                    ["entry"] = x.Entry
                }).ToArray()),
                // the mids the leader's arrows fan to
                ["mids"] = new JsonArray(lay.EntryMid.Select(y => (JsonNode)Math.Round(y, 3)).ToArray()),
                ["layers"] = new JsonArray((up?.Layers ?? Array.Empty<BuildupLayer>()).Select(l => (JsonNode)new JsonObject
                {
                    ["index"] = l.Index, ["thickness"] = l.Thickness, ["color"] = Zensaren.Platform.Materials.ColorOf(q.Model, l.Material), ["name"] = l.Name
                }).ToArray()),
                ["entries"] = new JsonArray((content?.Entries ?? Array.Empty<BuildupEntry>()).Select(x => (JsonNode)x.Layer).ToArray())
            };
        });

        r.Query("drafting.tagPreview", TagPreviewQ);

        r.Query("drafting.tagFields", (q, a) =>
        {
            var e = q.Model.Get((string)a["element"] ?? "") ?? throw new CommandException("Which element?");
            return TagText.Fields(q.Model, e, DraftingResources.Book(q.Model).Units, q);
        });
    }

    public static readonly string[] Fields = TagText.Builtin;
}
