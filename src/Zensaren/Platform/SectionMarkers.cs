using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The markers of sections and elevations: their size, and the traces that other sections
/// leave where they cross a section or an elevation. Views.Register registers them with the views;
/// the tree names nothing that they add to the engine, so they register nothing of their own.</summary>
public static class SectionMarkers
{
    public static void Register(IModuleRegistry r) { }

    /// <summary>A view's marker size and its text height, in paper mm: the view's own, else the
    /// drafting book's for its kind, else the standard's (the text: the book's text height).</summary>
    public static (double Size, double Text) Sizes(StyleBook book, Entity view, TextStyle text)
    {
        var elevation = view.Str("kind") == "elevation";
        var size = view.NumOrNull("markSize") ?? (elevation ? book.ElevationMarkSize : book.SectionMarkSize) ?? Standards.DefaultMarkSize;
        var height = view.NumOrNull("markTextSize") ?? (elevation ? book.ElevationMarkText : book.SectionMarkText) ?? text.Height;
        return (size, height);
    }

    /// <summary>In a section or an elevation, each other section that crosses the view's plane, as an
    /// upright dash-dot line through the drawing with the section's name at its top.</summary>
    public static IEnumerable<ViewMark> Traces(ViewContext c)
    {
        if (c.Drawing.Bounds is not var (lo, hi)) yield break;
        var text = Standards.ResolveText(c.Book, new JsonObject());
        foreach (var other in c.Model.OfClass(Views.Class).Where(v => v.Id != c.View.Id && v.Str("kind") == "section"))
        {
            if (SectionPaths.LineOf(other)?.Path is not { } path) continue;
            foreach (var piece in SectionPaths.Pieces(path))
            {
                double da = c.Frame.Depth(new Vec3(piece.A.X, piece.A.Y, c.Frame.Origin.Z)), db = c.Frame.Depth(new Vec3(piece.B.X, piece.B.Y, c.Frame.Origin.Z));
                // A piece that runs along the plane, or stays on one side of it, leaves no trace.
                if (Math.Abs(da - db) < 1e-9 || (da > 0) == (db > 0)) continue;
                var at = piece.A + (piece.B - piece.A) * (da / (da - db));
                var x = c.Map(at, c.Frame.Origin.Z).X;
                if (x < lo.X || x > hi.X) continue;
                var mark = new ViewMark(other.Id);
                mark.Line(new Vec2(x, lo.Y), new Vec2(x, hi.Y), "SECTION", Pens.Default.Overhead, "#000000", LineStyles.DashOf("dashdot"));
                mark.Text(new PenText(new Vec2(x, hi.Y + 2 * c.Mm), other.Name, Sizes(c.Book, other, text).Text, 0, "middle", "bottom", false, text.Font), "#000000");
                mark.Snaps.Add(new Vec2(x, lo.Y));
                yield return mark;
                break;
            }
        }
    }
}
