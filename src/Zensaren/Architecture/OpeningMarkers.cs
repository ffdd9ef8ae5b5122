using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Tagging a door or window in plan: a line straddling the wall through the
/// opening, the tag type's text (or symbol) past its outer end and its inner
/// text past the other. The note isn't stored, but where its pieces landed
/// is, so a marker dragged to move or turn keeps writing to its own fill.
/// </summary>
public static class OpeningMarkers
{
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (c.Kind != "plan") yield break;
        var m = c.Model;
        foreach (var tag in m.OfClass("IfcAnnotation").Where(x =>
            x.PredefinedType == "TAG" && x.Str("viewId") == c.View!.Id))
        {
            var fill = m.Get(tag.Str("element") ?? "");
            if (fill is not { Class: "IfcDoor" or "IfcWindow" }) continue;
            var type = TagRules.TypeOf(m, c.Book, tag, fill);
            if (type is not { Shape: "opening" }) continue;
            var o = Openings.OpeningOf(m, fill.Id);
            if (o == null) continue;
            var wall = Openings.WallOf(m, o.Id);
            if (wall == null) continue;
            var mark = Mark(c, tag, fill, wall, Openings.Place(m, o), type);
            // Tags switched off are still drawn, only as ghosts.
            if (mark != null) yield return TagRules.Off(tag) ? TagRules.Ghost(mark, c.Mm) : mark;
        }
    }

    private static ViewMark? Mark(ViewContext c, Entity tag, Entity fill, Entity wall,
        Openings.Placed p, TagType type)
    {
        var frame = Openings.FrameOf(c.Model, wall, p.Along);
        // Plan up is -y and an element outboard of the wall is at lower y, so
        // YMax is the south or west side.
        var sign = fill.Bool("flipSide") ? -1 : 1;
        // flipSide swaps which wall face counts as the face, so the outer end moves to the other
        // side.
        var (faceY, beyondY) = sign > 0 ? (frame.YMin, frame.YMax) : (frame.YMax, frame.YMin);
        Vec2 P(double y) => c.Frame.Map(frame.At(p.Along, y, 0));
        var a = P(faceY); var b = P(beyondY);
        // A wall with no thickness at this point gives no direction to normalise, so no mark is
        // drawn at all.
        if ((a - b).Length < 1e-9) return null;
        var outward = (a - b).Normalized();
        var along = new Vec2(-outward.Y, outward.X);
        var parts = tag.Attrs["parts"] as JsonObject;
        var mm = c.Mm;
        var reach = type.Reach * mm;
        var half = (a - b).Length / 2;
        var innerStart = b - outward * reach;
        var innerEnd = a + outward * reach;
        // The ends move only if an end's note sits out past where they are.
        double End(string key) => Math.Max(reach + (LabelParts.Of(parts, key).Ext ?? 0) * mm, -half + 0.5 * mm);
        var outerStart = b - outward * End("a");
        var outerEnd = a + outward * End("b");
        var style = Standards.TextOf(c.Book, tag.Str("textStyle") ?? type.TextStyle);
        var color = style.Color ?? "#000000";
        var mark = new ViewMark(tag.Id);
        mark.Line(outerStart, outerEnd, "TAG", Pens.Default.Overhead, color);
        var values = new Dictionary<string, string>
        {
            ["width"] = TagText.Length(p.Spec?.Width ?? p.Width, type.Unit, c.Book.Units),
            ["height"] = TagText.Length(p.Spec?.Height ?? p.Height, type.Unit, c.Book.Units),
            ["sill"] = TagText.Length(p.FillSill, type.Unit, c.Book.Units),
        };
        var dist = style.Height * mm;
        var data = new JsonArray
        {
            LabelParts.EndData("a", outerStart, innerStart, outward * -1, mm, LabelParts.Of(parts, "a")),
            LabelParts.EndData("b", outerEnd, innerEnd, outward, mm, LabelParts.Of(parts, "b")),
        };
        var alongLine = type.TextOrientation == "along";
        var symbolId = type.Symbol;
        if (symbolId == null || !Symbol(c, mark, data, symbolId, fill, values, outerEnd,
            outward, along, alongLine, parts, color))
            Write("o", outerEnd, outward, TagText.Lines(type.Template, c.Model, fill, values, c.Book.Units));
        Write("i", outerStart, outward * -1, TagText.Lines(type.Inner, c.Model, fill, values, c.Book.Units));
        // The part data is kept on the mark so a later drag can be matched to its piece by key.
        mark.Data = new JsonObject { ["of"] = fill.Id, ["marker"] = true, ["parts"] = data };
        mark.Snaps.Add(outerStart);
        mark.Snaps.Add(outerEnd);
        return mark;

        void Write(string prefix, Vec2 end, Vec2 away, IReadOnlyList<string> lines)
        {
            // Upright keeps text readable, so lineRot can differ from the line's true angle by a half
            // turn.
            var lineRot = LabelParts.Upright(LabelParts.AngleOf(alongLine ? away : along));
            // Text along the line anchors at its start or end, whichever points away from the
            // line, so an upright flip never lets it run back over the line.
            var anchor = !alongLine ? "middle" : Vec2.Dot(LabelParts.Dir(lineRot), away) > 0 ? "start" : "end";
            var across = new Vec2(-LabelParts.Dir(lineRot).Y, LabelParts.Dir(lineRot).X);
            for (var i = 0; i < lines.Count; i++)
            {
                var key = prefix + i;
                var part = LabelParts.Of(parts, key);
                // Along the line the lines stack across it, centred on the end;
                // otherwise they step out from the end one under another.
                var at = alongLine
                    ? end + away * (dist * 0.6) + across * (dist * 1.4 * ((lines.Count - 1) / 2.0 - i))
                    : end + away * (dist * (0.9 + 1.4 * i));
                var spot = LabelParts.Moved(at, part, along, outward, mm);
                var rot = part.Rot is { } tr ? LabelParts.Upright(lineRot + tr) : lineRot;
                var text = new PenText(spot, lines[i], style.Height, rot, anchor, "middle",
                    style.Bold, style.Font, style.Italic);
                mark.Text(text, color);
                var box = LabelParts.BoxOf(text, mm);
                // The read-back point sits past the text box in the text's direction, one text
                // height beyond.
                var ctr = box.Item1 + LabelParts.Dir(rot) * (box.Item2 + dist);
                data.Add(LabelParts.TextData(key, spot, at, along, outward, mm, rot, lineRot, ctr, part, box));
            }
        }
    }

    /// <summary>
    /// The tag type's symbol in place of the outer text: laid past the outer
    /// end, turned the way the text would be, and moved the way the text's
    /// first line is. False if the symbol can't be laid, so the text is
    /// written instead.
    /// </summary>
    private static bool Symbol(ViewContext c, ViewMark mark, JsonArray data, string symbolId,
        Entity fill, IReadOnlyDictionary<string, string> values, Vec2 b, Vec2 outward,
        Vec2 along, bool alongLine, JsonObject? parts, string color)
    {
        var mm = c.Mm;
        var part = LabelParts.Of(parts, "o0");
        var rot = LabelParts.Upright(LabelParts.AngleOf(alongLine ? outward : along));
        var deg = part.Rot is { } r ? LabelParts.Upright(rot + r) : rot;
        var ang = deg * Math.PI / 180;
        if (TagSymbols.Lay(c, symbolId, b, ang, fill, values) is not (var drawing, var xf)) return false;
        var (lo, hi) = drawing.Bounds();
        var u = xf.Unit;
        var bcx = (lo.X + hi.X) / 2 * u; var bcy = (lo.Y + hi.Y) / 2 * u;
        var halfx = Math.Max((hi.X - lo.X) / 2 * u, mm);
        var halfy = Math.Max((hi.Y - lo.Y) / 2 * u, mm);
        var co = Math.Cos(ang); var si = Math.Sin(ang);
        // The ink centre turned into page axes.
        var bcr = new Vec2(bcx * co - bcy * si, bcx * si + bcy * co);
        var t = LabelParts.Dir(deg);
        var n = new Vec2(-Math.Sin(ang), Math.Cos(ang));
        // The ink's half-size measured along the line, whatever the turn, so the near edge clears
        // the end by 0.9 mm. Example: halfx 4, halfy 2, with the symbol turned square to the line,
        // gives 0·4 + 1·2 = 2.
        var halfalong = halfx * Math.Abs(Vec2.Dot(t, outward)) + halfy * Math.Abs(Vec2.Dot(n, outward));
        // The base and the same offset the text gets.
        var baseO = b + outward * (halfalong + 0.9 * mm);
        var textSpot = LabelParts.Moved(baseO, part, along, outward, mm);
        // Subtracting the turned ink centre lands the symbol's ink, not its insertion point, on
        // the spot the text's first line would use.
        var origin = textSpot - bcr;
        var laid = (drawing, xf with { At = origin });
        TagSymbols.Into(c, mark, laid, origin, ang, "TAG", color);
        // What to read back: the ink's centre, the base it moved from and
        // the ink's size.
        var ctr = textSpot + t * (halfx + 2.5 * mm);
        data.Add(LabelParts.TextData("o0", textSpot, baseO, along, outward, mm, deg, rot, ctr, part,
            (textSpot, halfx, halfy, deg)));
        return true;
    }

    /// <summary>What a numbered field reads as, or nothing for any other.</summary>
    public static double? Measure(IModelView m, Entity fill, string name)
    {
        // Names are squashed before matching, so only the three numbered fields give a value.
        var key = TagText.Squash(name);
        if (key is not ("width" or "height" or "sill") || Openings.OpeningOf(m, fill.Id) is not { } o)
            return null;
        var p = Openings.Place(m, o);
        // A spec size wins over the placed size, so the number read back matches the tag text.
        return key switch { "width" => p.Spec?.Width ?? p.Width, "height" => p.Spec?.Height ?? p.Height, _ => p.FillSill };
    }

    /// <summary>
    /// Tag every untagged door and window on a storey view, each with the
    /// named tag type or, with none named, the one its rule gives; returns
    /// how many it tagged.
    /// </summary>
    public static int TagAll(ICommandContext ctx, Entity view, string? doorType, string? windowType)
    {
        var m = ctx.Model;
        var book = DraftingResources.Book(m);
        var storeyId = view.Str("storeyId");
        var tagged = m.OfClass("IfcAnnotation")
            .Where(x => x.PredefinedType == "TAG" && x.Str("viewId") == view.Id)
            .Select(x => x.Str("element")).ToHashSet();
        var count = 0;
        // Taken as a list first, so the loop doesn't read the model while tags are added to it.
        foreach (var fill in m.OfClass("IfcDoor").Concat(m.OfClass("IfcWindow")).ToList())
        {
            // The set holds the element of every tag in this view, whatever its type or shape, so
            // any tag at all here counts as tagged.
            if (tagged.Contains(fill.Id)) continue;
            if (Openings.OpeningOf(m, fill.Id) is not { } o) continue;
            if (Openings.WallOf(m, o.Id) is not { } wall) continue;
            // On another storey: nothing of it reaches this view.
            if (Zensaren.Platform.Spatial.StoreyOf(m, wall.Id)?.Id != storeyId) continue;
            // The type's own rule when none is named, then the named type for the class.
            var named = fill.Class == "IfcDoor" ? doorType : windowType;
            // An unnamed type tries the element's rule first. A named type that doesn't resolve
            // throws and stops the whole command. An unnamed one with nothing resolved is skipped.
            var type = (named == null ? TagRules.RuleType(m, book, fill) : null)
                ?? Standards.TagTypeOf(book, named, fill.Class)
                ?? (named == null ? null : throw new CommandException("There is no such tag type."));
            if (type == null) continue;
            var p = Openings.Place(m, o);
            // The tag's position is the wall's centre line (y 0) at the opening's point along the
            // wall.
            var at = Openings.FrameOf(m, wall, p.Along).At(p.Along, 0, 0);
            ctx.Add(new Entity(ctx.NewId(), "IfcAnnotation", "Tag " + TagText.Mark(m, fill), new JsonObject
            {
                ["viewId"] = view.Id,
                ["element"] = fill.Id,
                ["field"] = "mark",
                ["tagType"] = type.Id,
                ["at"] = new JsonArray { (JsonNode)at.X, (JsonNode)at.Y },
            }, "TAG"));
            count++;
        }
        return count;
    }
}
