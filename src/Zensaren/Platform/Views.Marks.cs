/*
 * Builds the annotation marks a viewer or plot draws over a view: section cut lines with their
 * heads on plan views, and storey level lines on other views. Marks is an iterator, so each
 * ViewMark is built only as the caller enumerates. On a plan view, each model section entity is
 * resolved to a path, and its first and last pieces get ticks and heads. Elevation markers follow.
 * Other views need drawing bounds and a view kind other than "plane"; they yield the
 * across-section mark on section views, then section traces, then one level line per storey.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;
using Zensaren.Platform;

namespace Zensaren.Platform;

public static partial class Views
{
    /// <summary>All view marks for one viewer context — what the viewer draws and what the plot draws alike.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        IModelView m = c.Model;
        // Resolved once from an empty JsonObject, so every label and head in these marks shares
        // the same text style.
        TextStyle ts = Standards.ResolveText(c.Book, new JsonObject());
        // For example, a scale of 50 gives vscale 0.5, so level lines overrun the drawing by 0.5
        // on the left and 0.75 on the right.
        double vscale = c.Scale / 100.0;
        if (c.Kind == "plan")
        {
            // A model sectionLine's position is data: draw the line where it is, so a section cut in the model
            // appears without the user reaching for a command.
            foreach (Entity s in m.OfClass(Class).Where(e => !e.Has("view") && e.Str("space") != "sheet"))
            {
                (List<Vec2>? path, _, _, _, _) = SectionPaths.Resolve(m, c.Services, s);
                // Sections whose path cannot be resolved are skipped rather than drawn.
                if (path is null)
                    continue;
                List<SectionPaths.Piece> pieces = SectionPaths.Pieces(path);
                if (pieces.Count == 0)
                    continue;
                // On a single-piece path a and b are the same piece, so the two heads sit on its
                // two ends.
                SectionPaths.Piece a = pieces[0], b = pieces[^1];
                ViewMark mark = new(s.Id);
                (double num, double textHeight) = SectionMarkers.Sizes(c.Book, s, ts);
                // For example, num 10 with Mm 1 gives numMm 10, a head stem of 7 and barbs set
                // back 2.5.
                double numMm = num * c.Mm, len = 0.7 * numMm, off = 0.25 * numMm;
                // The cut as a centre line with arrows pointing where the section looks, and a head at each end.
                mark.Polyline(path, false, "SECTION", Pens.Default.Hidden, "#000000", LineStyles.DashOf("center"));
                // Unit directions of the end pieces; their Perp gives the side each head points
                // to.
                Vec2 da = (a.B - a.A) * (1 / a.Length), db = (b.B - b.A) * (1 / b.Length);
                // Each end tick is 0.8*numMm long but at most a third of its piece: with numMm 10
                // and a piece 6 long, the tick is 2.
                mark.Line(a.A, a.A + da * Math.Min(0.8 * numMm, a.Length / 3), "SECTION", Pens.Default.Seen)
                    .Line(b.B, b.B - db * Math.Min(0.8 * numMm, b.Length / 3), "SECTION", Pens.Default.Seen);
                JsonArray heads = new();
                string? sectionHeadSymbol = SymbolSlots.SymbolFor(m, "sectionHead", s);
                foreach ((string end, Vec2 at, Vec2 toward) in new[] { ("a", a.A, da.Perp), ("b", b.B, db.Perp) })
                {
                    // A head may be shifted off the path end; only a non-zero shift draws a
                    // hidden-pen leader back to the true end.
                    Vec2 offset = SectionHeads.Offset(s, end);
                    Vec2 at2 = at + offset;
                    if (offset.Length > 1e-9)
                        mark.Line(at, at2, "SECTION", Pens.Default.Hidden);
                    Vec2 head = at2 + toward * len;
                    // A model-supplied sectionHead symbol replaces the drawn arrow, barbs and name
                    // label.
                    if (sectionHeadSymbol is not null)
                        SymbolSlots.Draw(c, mark, sectionHeadSymbol, at2, toward, end == "a", num / 10, "SECTION", "#000000",
                            SymbolSlots.MarkTokens(m, s, null));
                    else
                        mark.Line(at2, head, "SECTION", Pens.Default.Cut)
                            .Line(head, head - toward * off + toward.Perp * (off * 0.5), "SECTION", Pens.Default.Cut)
                            .Line(head, head - toward * off - toward.Perp * (off * 0.5), "SECTION", Pens.Default.Cut)
                            .Text(new PenText(head + toward * (0.35 * numMm), s.Name, textHeight, 0, "middle", "middle", false,
                                font: ts.Font), "#000000");
                    // Each head's shifted position and offset are stored, rounded to six decimals,
                    // in the mark's Data.
                    heads.Add(new JsonObject
                    {
                        ["end"] = end,
                        ["at"] = new JsonArray(Math.Round(at2.X, 6), Math.Round(at2.Y, 6)),
                        ["offset"] = new JsonArray(Math.Round(offset.X, 6), Math.Round(offset.Y, 6))
                    });
                }
                mark.Data = new JsonObject { ["heads"] = heads };
                // The path vertices become snap points for the mark.
                mark.Snaps.AddRange(path);
                yield return mark;
            }
            foreach (ViewMark mk in ElevationMarkers.Marks(c, ts))
                yield return mk;
        }
        else if (c.Drawing.Bounds is var (lo, hi) && c.View.Str("kind") != "plane")
        {
            if (c.Kind == "section")
            {
                ViewMark? across = SectionMarks(c, (lo, hi), vscale, ts);
                if (across is not null)
                    yield return across;
            }
            foreach (ViewMark mk in SectionMarkers.Traces(c))
                yield return mk;

            // Ends of the level lines, past the drawing's extent.
            double ex1 = lo.X - 1.0 * vscale, ex2 = hi.X + 1.5 * vscale;
            // Level lines for the model's storeys on a view whose up is vertical.
            foreach (Entity st in Math.Abs(c.Frame.Up.Z) > 0.999 ? Spatial.Storeys(m) : [])
            {
                double z = st.Num("elevation", 0);
                // Only the storey's elevation varies, so the mapped Y gives the line's height in
                // the view.
                double y = c.Frame.Map(new Vec3(c.Frame.Origin.X, c.Frame.Origin.Y, z)).Y;
                // On an across-section view, a level is dropped when the view looks mostly up or
                // down, or when it lies more than vscale outside the drawing's vertical bounds.
                if (AcrossSections.Is(c.View) && (Math.Abs(c.Frame.Dir.Z) > 0.5 || y < lo.Y - 1.0 * vscale || y > hi.Y + 1.0 * vscale))
                    continue;                                          // outside what the section shows
                ViewMark lvl = new(st.Id);
                lvl.Line(new Vec2(ex1, y), new Vec2(ex2, y), "LEVEL", Pens.Default.Overhead, "#555555", LineStyles.DashOf("center"));
                (string levelHead, double levelSizeMm) = LevelMark(Spatial.Project(m));
                // A half-width of lmm/√3 over a height of lmm makes an equilateral triangle: lmm 3
                // gives a half-width of about 1.73.
                double lmm = levelSizeMm * c.Mm, ltri = lmm / Math.Sqrt(3);
                Vec2 apex = new(ex2, y), left = new(ex2 - ltri, y + lmm), right = new(ex2 + ltri, y + lmm),
                     flatPoint = new(ex2, y + lmm);
                // A level mark uses the model's levelHead symbol when one is provided ("levelName" and
                // "levelText" tokens fed in), otherwise the classed triangle.
                string? levelHeadSymbol = SymbolSlots.SymbolFor(m, "levelHead", st);
                if (levelHeadSymbol is not null)
                {
                    string levelName = st.Name;
                    string levelText = Standards.FormatLevel(z, c.Book, false);
                    SymbolSlots.Draw(c, lvl, levelHeadSymbol, apex, new Vec2(0, 1), false, levelSizeMm / 5, "LEVEL", "#222222",
                        key => key switch
                        {
                            "levelName" => (true, levelName),
                            "levelText" => (true, levelText),
                            _ => (false, "")
                        });
                    // A symbol head skips the built-in heads and the label below.
                    yield return lvl;
                    continue;
                }
                // "tick" draws only a vertical stroke, "filled" fills the whole triangle, "half"
                // fills its left half and adds a centre stroke, and any other value gives an
                // outlined triangle.
                switch (levelHead)
                {
                    case "tick": lvl.Line(apex, flatPoint, "LEVEL", Pens.Default.Seen, "#222222"); break;
                    case "filled":
                        lvl.Fills.Add((new Vec2[][]{ [apex, left, right] }, "#222222"));
                        lvl.Polyline([apex, left, right], true, "LEVEL", Pens.Default.Cut, "#222222");
                        break;
                    case "half":
                        lvl.Fills.Add((new Vec2[][]{ [apex, left, flatPoint] }, "#222222"));
                        lvl.Polyline([apex, left, right], true, "LEVEL", Pens.Default.Cut, "#222222");
                        lvl.Line(apex, flatPoint, "LEVEL", Pens.Default.Cut, "#222222");
                        break;
                    default: lvl.Polyline([apex, left, right], true, "LEVEL", Pens.Default.Cut, "#222222"); break;
                }
                // The label starts 1 mm past the triangle's right corner and sits 0.2*lmm above
                // the line, joining the storey name and its formatted elevation.
                lvl.Text(new PenText(new Vec2(ex2 + ltri + 1.0 * c.Mm, y + lmm * 0.2), st.Name + " " + Standards.FormatLevel(z, c.Book, true), ts.Height, 0, "start", "bottom", false, font: ts.Font), "#555555");
                yield return lvl;
            }
        }
    }
}
