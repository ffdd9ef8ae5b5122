using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>How a paper text reads on paper: its wrapped lines, a pick outline around them and,
/// when it has one, a leader from its start point to the text block.</summary>
public static class Texts
{
    /// <summary><c>c</c>'s annotations as paper marks: each text whose <c>viewId</c> is <c>c</c>'s
    /// view, at its <c>at</c>, turned its <c>angle</c> (degrees), at its resolved height, in its
    /// style, headed by the leader when it has one. The text wraps at its own <c>width</c> when it
    /// has one (<see cref="WrapLines"/>); the origin sits at the bottom left of the first line.
    /// The pick outline spans the wrap width, or else the longest line.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (Entity e in c.Model.OfClass("IfcAnnotation").Where(x => x.PredefinedType == "TEXT" && x.Str("viewId") == c.View.Id))
        {
            TextStyle ts = Standards.ResolveText(c.Book, Dimensions.ParamsOf(e));
            Vec2 at = Args.PointOf(e.Attrs["at"]);
            string body = PaperViews.Fill(c, e.Str("text") ?? "");
            double angle = e.Num("angle");                                      // degrees
            // The angle is kept in degrees for the pen text and in radians for the outline and
            // leader geometry.
            double ang = angle * Math.PI / 180, h = ts.Height * c.Mm;
            double charW = Math.Max(1e-6, h * 0.6);                             // rough advance: height x 0.6
            // A zero or negative width counts as no width, so the text wraps only at its own line
            // breaks.
            double? wrap = e.NumOrNull("width") is double ww and > 0 ? ww : null; // the paper width to wrap at, when there is one
            List<string> lines = WrapLines(body, charW, wrap);
            Vec2 ahead = new(Math.Cos(ang), Math.Sin(ang)),                     // along the lines, in millimetres
                 down = new(-Math.Sin(ang), Math.Cos(ang));                     // toward the next line down
            // With one line the span is zero and the outline is a single line high; at h = 2.5 the
            // pitch is 3.375.
            double pitch = h * 1.35, span = (lines.Count - 1) * pitch;         // line spacing, bottom of first to bottom of last
            // Without a wrap width the outline spans the longest line at the rough advance, at
            // least one character wide so an empty text still has a box.
            double w = wrap ?? Math.Max(1, lines.Max(l => l.Length)) * charW;   // the span the first characters to the last bound
            ViewMark m = new(e.Id);
            for (int i = 0; i < lines.Count; i++)
                m.Text(new PenText(at - down * (i * pitch), lines[i], ts.Height, angle, font: ts.Font, bold: ts.Bold, italic: ts.Italic),
                    ts.Color ?? "#000000");
            // The outline runs from a text height above the first baseline down to the last line's
            // baseline.
            Vec2 s = at + down * h, q = at - down * span;                       // strip corners, span up and down from the first origin
            Vec2[] box = [q, q + ahead * w, s + ahead * w, s];
            for (int i = 0; i < 4; i++) m.Lines.Add((box[i], box[(i + 1) % 4], "PICK", 0, "none", null));
            m.Snaps.Add(at);
            List<Vec2>? leader = Leader(e);
            if (leader is { Count: > 0 })
            {
                // A far end past the block's middle along the line enters at the right side,
                // otherwise at the left.
                bool right = Vec2.Dot(leader[^1] - at, ahead) > w / 2;         // the far end reads to which side of the block
                Vec2 entry = at + down * (h / 2) + (right ? ahead * w + ahead * c.Mm : ahead * -c.Mm); // a millimetre clear of the block's side, at the first line's middle
                List<Vec2> path = [.. leader, entry];
                string leaderColor = ts.Color ?? "#000000";
                for (int i = 0; i + 1 < path.Count; i++) m.Line(path[i], path[i + 1], "LEADER", .18, leaderColor);
                // The arrowhead sits at the leader's first point, pointing back along its first
                // segment.
                Vec2 root = path[0], along = path[1] - root;
                // Coincident first points give no direction, so the arrowhead is left off rather
                // than divided by zero.
                if (along.Length > 1e-12)
                {
                    Vec2 d = along * (1 / along.Length), perp = new(-d.Y, d.X);     // the end points along it, the arrowhead half-width across it
                    double len = 2.5 * c.Mm, half = 0.8 * c.Mm;
                    m.Fills.Add(([new[] { root, root + d * len + perp * half, root + d * len - perp * half }], leaderColor));
                }
                m.Snaps.Add(root);
            }
            yield return m;
        }
    }

    /// <summary>The sheet text <c>t</c>'s leader path, the points of its <c>leader</c> in order;
    /// empty when it has none.</summary>
    public static List<Vec2>? Leader(Entity t) =>
        t.Attrs["leader"] is JsonArray la ? [.. la.OfType<JsonNode>().Select(Args.TryPoint).OfType<Vec2>()] : [];

    /// <summary>The lines <paramref name="body"/> reads as, wrapped at the given paper width.</summary>
    public static List<string> WrapLines(string body, double charW, double? maxW) => TextWrap.Lines(body, charW, maxW);
}
