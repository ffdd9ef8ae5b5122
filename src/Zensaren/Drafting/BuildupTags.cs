/*
 * Draws a build-up tag as one view mark. BuildUps supplies the element's layers, BuildupText turns
 * them into lines and lays them out, and each laid line is written at the tag's point, scaled by
 * c.Mm. When an end point is found, leaders run from the column's near side to it and a small
 * circle marks it.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Build-up tags: the element's layers written as a column at the tag's place, and a leader
/// from the column to the element (one, or one to each layer's line).</summary>
public static class BuildupTags
{
    public static ViewMark Mark(ViewContext c, Entity tag, Entity? e, TagType type, TextStyle style, Func<Vec2, Vec2>? follow)
    {
        Vec2 F(Vec2 p) => follow is null ? p : follow(p);
        var at = F(Args.TryPoint(tag.Attrs["at"]) ?? default);
        var up = e is null ? null : BuildUps.Of(c.Model, e, c.Services);
        // A tag whose element is missing is drawn red, with a lone "?" line.
        var color = e is not null ? style.Color ?? "#000000" : "#c0392b";
        var content = up is not null ? BuildupText.Content(c.Model, e!, type, c.Book.Units, c.Services, up)
            : new BuildupContent(["?"], [], ["text"], false);
        var lay = BuildupText.Lay(content, style.Height, style.Bold, type.BulletOrDefault, type.WidthOrDefault);
        var mark = new ViewMark(tag.Id);
        foreach (var t in lay.Texts)
            mark.Text(new PenText(at + new Vec2(t.X, t.Y) * c.Mm, t.Text, style.Height, 0, "start", "bottom", style.Bold && t.Role != "layer", style.Font, style.Italic), color);
        // The end is the tag's own end; failing that, the drawing's anchor for the element;
        // failing that, the element's hold point mapped into the view.
        var end = Args.TryPoint(tag.Attrs["end"]) is { } pe ? F(pe) : e is null ? null : Tags.Anchor(c.Drawing, e.Id) ?? (TagHold.PointOf(e) is { } pp ? c.Map(pp) : null);
        var mids = lay.EntryMid.ToList();
        if (end is { } p && mids.Count > 0)
        {
            bool left = p.X < at.X;
            // Leaders leave from the side of the column that faces the end, one paper millimetre
            // clear of it.
            double x = left ? at.X - c.Mm : at.X + lay.Width * c.Mm + c.Mm;
            foreach (var y in type.Leaders == "per-layer" ? mids : [mids.Average()])
                mark.Line(new Vec2(x, at.Y + y * c.Mm), p, "TAG", Pens.Default.Overhead, color);
            mark.Polyline(ViewMark.Circle(p, style.Height * c.Mm / 5), true, "TAG", Pens.Default.Seen, color);
            mark.Snaps.Add(p);
        }
        mark.Data = new JsonObject { ["at"] = new JsonArray(at.X, at.Y), ["shape"] = "buildup", ["of"] = e?.Id, ["width"] = lay.Width * c.Mm, ["height"] = lay.Height * c.Mm };
        mark.Snaps.Add(at);
        return mark;
    }
}
