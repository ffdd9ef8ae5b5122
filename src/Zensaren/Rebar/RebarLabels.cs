using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Where the labels of bars go in a view, and their drawing: text, balloon and leaders.</summary>
public static class RebarLabels
{
    /// <summary>The direction of the longest drawn bar (degrees), which a label written along the bars takes.</summary>
    public static double? AlongOf(List<(Vec2 A, Vec2 B)> ends) =>
        ends.Count == 0 ? null : ends.MaxBy(e => (e.B - e.A).Length) is var (a, b) ? Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI : null;

    /// <summary>The place a user gave the label of that element and kind in the view ("rebarLabels" keyed "id:kind").</summary>
    public static LabelPlace? PlacedOn(Entity view, string id, string kind) =>
        view.Attrs["rebarLabels"]?[id + ":" + kind] is JsonObject o && LabelPlace.From(o) is { IsEmpty: false } p ? p : null;

    /// <summary>Draws each label into its mark: the text beside the bars on its style's side (or where it was put),
    /// a balloon with the mark number, and leaders to the bars.</summary>
    public static void Place(ViewContext c, RebarSettings st, IEnumerable<LabelRequest> labels)
    {
        var h = st.TextHeight * c.Mm;
        foreach (var l in labels)
        {
            var pts = l.Dots.Concat(l.Ends.SelectMany(e => new[] { e.A, e.B })).ToList();
            if (pts.Count == 0) continue;
            var (lo, hi) = (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)), new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
            var gap = l.Style.Offset * c.Mm + h;
            var mid = (lo + hi) * 0.5;
            var at = l.Placed?.At ?? l.Style.Side switch
            {
                "below" => new Vec2(mid.X, lo.Y - gap),
                "left" => new Vec2(lo.X - gap, mid.Y),
                "right" => new Vec2(hi.X + gap, mid.Y),
                _ => new Vec2(mid.X, hi.Y + gap),
            };
            var angle = l.Placed?.Angle ?? LabelStyle.AngleOf(l.Style.Direction) ?? (l.Style.Direction == "along" ? l.Along ?? 0 : 0);
            l.Mark.Text(new PenText(at, l.Note, st.TextHeight, angle, "middle", "middle", false, null), "#000000");
            if (l.Style.ShowsBalloon(l.MarkNumber))
            {
                var r = st.Balloon / 2 * c.Mm;
                var centre = at - new Vec2((l.Note.Length * 0.35 * h) + r + h / 2, 0);
                l.Mark.Polyline(ViewMark.Circle(centre, r), true, l.Layer, 0.18);
                l.Mark.Text(new PenText(centre, l.MarkNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), st.TextHeight, 0, "middle", "middle", false, null), "#000000");
            }
            var targets = l.Style.Leader switch
            {
                "each" => pts.Count > 50 ? [] : l.Dots.Count > 0 ? l.Dots : [.. l.Ends.Select(e => (e.A + e.B) * 0.5)],
                "one" => [pts.MinBy(p => (p - at).Length)],
                _ => new List<Vec2>(),
            };
            foreach (var t in targets) l.Mark.Line(at, t, l.Layer, 0.13);
        }
    }
}
