/*
 * Builds sheet legends and scale bars, stores them as annotation entities and draws them as view
 * marks. The registered commands create or change each key as an IfcAnnotation whose attrs are
 * checked by Apply. Marks then finds the annotations tied to a view by viewId and draws each one
 * through LegendMark or ScaleBarMark. Legend rows come from Entries, which reads the drawings
 * placed on the same sheet. A scale bar gets its ratio from ScaleOf, and its length and divisions
 * from NiceLength and DivisionsOf. Sizes are given in paper millimetres and multiplied by the
 * view's Mm.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Platform.Sheets;

namespace Zensaren.Platform;

/// <summary>The key marks of a sheet: a <c>SHEETLEGEND</c> (the line roles or the materials the
/// sheet's views show) and a <c>SCALEBAR</c>, placed like any other annotation.</summary>
public static class DrawingKeys
{
    /// <summary>
    /// These predefined types tell a legend or a scale bar apart from other annotations; ScaleBar
    /// is also the layer of the bar's boxes.
    /// </summary>
    public const string Legend = "SHEETLEGEND";
    public const string ScaleBar = "SCALEBAR";
    /// <summary>
    /// Layout sizes in paper millimetres: row pitch, swatch width, swatch height, label text height
    /// and title text height.
    /// </summary>
    private const double Row = 7, Swatch = 14, SwatchH = 5, Label = 2.5, TitleH = 3.5;

    /// <summary>The key marks drawn on a view; a mark that fails to build is skipped.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Only annotations whose viewId attr equals this view's id are drawn, and any other
        // predefined type yields nothing.
        foreach (var e in c.Model.OfClass("IfcAnnotation").Where(x => x.Str("viewId") == c.View.Id))
        {
            ViewMark? m = null;
            try
            {
                if (e.PredefinedType == Legend) m = LegendMark(c, e);
                else if (e.PredefinedType == ScaleBar) m = ScaleBarMark(c, e);
            }
            catch (CommandException) { }
            // A CommandException while building one mark is swallowed, so the view's other marks
            // still draw; other exceptions are not caught.
            if (m is not null) yield return m;
        }
    }

    /// <summary>A number that reads as the architect wrote it.</summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The rows of a legend for the sheet holding <paramref name="view"/>: the stroked line
    /// roles for <c>lines</c>, else the materials the placed drawings cut.</summary>
    public static List<Entry> Entries(IQueryContext q, Entity view, string kind, string? lang = null)
    {
        var m = q.Model;
        var sheet = PaperViews.SheetOf(m, view);
        // A view that is not on a sheet has no legend rows.
        if (sheet is null) return [];
        // Placements flagged Content are left out, so only the placed drawings feed the legend.
        var placed = PaperViews.Placements(q, sheet).Where(p => !p.Content).ToList();
        if (kind == "lines")
        {
            var book = DraftingResources.Book(m);
            var lines = new Dictionary<string, Entry>();
            foreach (var pen in placed.SelectMany(p => p.Drawing.Pens))
                if (pen.Segments.Count > 0 && pen.Stroke is not null && pen.Width > 0 && Roles.TryGetValue(pen.Layer, out var role))
                {
                    var name = LineTypeName(book, pen.Dash);
                    // The key joins the translated role, line type and width, e.g. "Cut ·
                    // continuous · 0.5 mm". TryAdd keeps the first pen seen for each key, so pens
                    // that differ only in stroke colour share one row.
                    var key = $"{DrawingWords.Of(role, lang)} · {DrawingWords.Of(name, lang)} · {Num(pen.Width)} mm";
                    lines.TryAdd(key, new(key, Stroke: pen.Stroke, Width: pen.Width, Dash: pen.Dash));
                }
            // Rows are ordered widest first, then by name in ordinal order, and capped at 30.
            return lines.Values.OrderByDescending(r => r.Width).ThenBy(r => r.Name, StringComparer.Ordinal).Take(30).ToList();
        }
        // Rows are keyed by material name, ignoring case, so materials with the same name merge
        // into one row.
        var found = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in placed)
        {
            // a cut without its own material reads the layer bands of its element
            var gen = p.Drawing.Generated;
            if (gen is null) continue;
            // Plan drawings resolve material graphics with the plan look; every other drawing kind
            // uses the section look.
            var look = p.Drawing.Kind == "plan" ? "plan" : "section";
            // The bands are cached per element within one drawing, so an element with many cuts is
            // looked up once; a null result is cached too and gives no ids.
            var bands = new Dictionary<string, IReadOnlyList<LayerBand>?>();
            foreach (var cut in gen.Cuts)
            {
                IEnumerable<string> ids;
                if (cut.Material is { } material) ids = [material];
                else
                {
                    if (!bands.TryGetValue(cut.Element, out var b)) b = bands[cut.Element] = LayerSets.BandsOf(m, cut.Element);
                    ids = b?.Select(x => x.Material) ?? [];
                }
                foreach (var id in ids.Where(x => !string.IsNullOrEmpty(x)))
                {
                    // An id found in the model is resolved as that material. An id that is a valid
                    // GlobalId but is not in the model is skipped. Any other string is passed to
                    // Resolve by itself.
                    var card = m.Get(id) is { } mat ? MaterialGraphics.Resolve(mat, look, null)
                        : GlobalId.IsValid(id) ? null : MaterialGraphics.Resolve(null, look, id);
                    // Membrane materials are not listed, and the first card for each name wins. A
                    // hatch scale of zero or less becomes 1.
                    if (card is not null && !card.Membrane && !found.ContainsKey(card.Name))
                        found[card.Name] = new(card.Name, card.Fill, card.Hatch, card.HatchScale <= 0 ? 1 : card.HatchScale, card.HatchAngle);
                }
            }
        }
        // Material rows are sorted by name in the current culture, ignoring case, and capped at
        // 40.
        return found.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Take(40).ToList();
    }

    /// <summary>The name of the line type whose dash pattern matches, "continuous" for none and
    /// "dashes" when no known line type matches.</summary>
    private static string LineTypeName(StyleBook book, double[]? dash)
    {
        if (dash is not { Length: > 0 }) return "continuous";
        // Standard names are tried before the book's own, and the first match wins.
        foreach (var n in Standards.LineTypes.Concat(book.LineTypes?.Select(l => l.Name) ?? []))
        {
            var d = Standards.DashOf(book, n);
            // A match needs the same number of dashes, and every dash must agree within 1e-6.
            if (d is { Length: > 0 } && d.Length == dash.Length && d.Zip(dash).All(z => Math.Abs(z.First - z.Second) < 1e-6))
                return n;
        }
        return "dashes";
    }

    /// <summary>A legend: its title, one row per entry (a swatch and its name) and a frame that
    /// selects it.</summary>
    private static ViewMark? LegendMark(ViewContext c, Entity e)
    {
        // Without a query context the legend draws nothing.
        if (c.Query is null) return null;
        var at = Args.PointOf(e.Attrs["at"]!);
        // Any kind other than "lines" is drawn as a material legend.
        var kind = e.Str("kind") == "lines" ? "lines" : "materials";
        var lang = DrawingWords.Known(e.Str("lang"));
        var entries = Entries(c.Query, c.View, kind, lang);
        var mm = c.Mm;
        var text = Standards.ResolveText(c.Book, new());
        var mark = new ViewMark(e.Id);
        // The title sits TitleH below the anchor. A custom title passes through PaperViews.Fill;
        // without one, the translated "LINES" or "LEGEND" is used.
        mark.Text(new PenText(at - new Vec2(0, TitleH * mm), e.Str("title") is { Length: > 0 } title ? PaperViews.Fill(c, title) : DrawingWords.Of(kind == "lines" ? "LINES" : "LEGEND", lang), TitleH, 0, "start", "bottom", true, text.Font, false), "#000000");
        var templates = DraftingResources.Patterns(c.Model);
        double y = at.Y - 7.5 * mm;
        // Width in mm is 18 plus 1.5 per character of the longest name, counting at least 12
        // characters. A 20-character name gives 48; an empty legend gives 36.
        var width = 18 + 1.5 * Math.Max(12, entries.Count == 0 ? 0 : entries.Max(r => r.Name.Length));
        if (entries.Count == 0)
        {
            mark.Text(new PenText(new(at.X, y - 5 * mm), DrawingWords.Of("(none on this sheet's views)", lang), Label, 0, "start", "bottom", false, text.Font, false), "#808080");
            y -= 7 * mm;
        }
        foreach (var r in entries)
        {
            // Each swatch hangs SwatchH below the current y.
            var x0 = at.X; var x1 = at.X + Swatch * mm; var y1 = y; var y0 = y - SwatchH * mm;
            var box = new Vec2[] { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };
            if (kind == "lines")
                mark.Line(new(x0, (y0 + y1) / 2), new(x1, (y0 + y1) / 2), "LEGEND", r.Width, r.Stroke ?? "#000000", r.Dash);
            else
            {
                if (r.Fill is not null) mark.Fills.Add(([box], r.Fill));
                if (r.Hatch is { } h && HatchLibrary.Find(h, templates) is { } pattern)
                {
                    // A solid pattern fills the swatch black instead of hatching it.
                    if (pattern.Solid) mark.Fills.Add(([box], "#000000"));
                    else
                        foreach (var s in HatchFill.Segments([box], pattern, new(r.HatchScale * mm, r.HatchAngle, new(x0, y0), 4000)).lines)
                            mark.Line(s.A, s.B, "LEGEND", Pens.Default.Overhead, "#000000", null);
                }
                // The outline is added after the fill and hatch.
                mark.Polyline(box, true, "LEGEND", 0.18, "#000000", null);
            }
            mark.Text(new PenText(new(x1 + 4 * mm, y0 + mm), r.Name, Label, 0, "start", "bottom", false, text.Font, false), "#000000");
            y -= Row * mm;
        }
        // After the loop, y sits one Row below the last row's top, so the frame's bottom edge
        // meets the last swatch's bottom edge. With mm = 1, at.Y = 0 and two rows, y ends at -21.5
        // and the frame's bottom is at -19.5, where the second swatch ends.
        var bw = at.X + width * mm; Vec2[] body = [new(at.X, y + 2 * mm), new(bw, y + 2 * mm), new(bw, at.Y), new(at.X, at.Y)];
        mark.Hit = (new[] { body }, true);
        // The four frame edges close the rectangle; index 3 wraps back to 0.
        for (int i = 0; i < 4; i++) mark.Edges.Add((body[i], body[(i + 1) % 4]));
        mark.Snaps.Add(at);
        // Data records the kind and the row count.
        mark.Data = new JsonObject { ["legend"] = kind, ["rows"] = entries.Count };
        return mark;
    }

    /// <summary>The scale bar's reading: the view's own scale off paper; on a sheet the pinned
    /// viewport's, else the architect's, else the first viewport's; else the architect's or 1:100.</summary>
    public static double ScaleOf(ViewContext c, Entity e)
    {
        // Off paper the bar reads the view's own scale.
        if (!PaperViews.Is(c.View)) return c.Scale;
        if (c.Query is not null && PaperViews.SheetOf(c.Model, c.View) is { } sheet)
        {
            var vps = PaperViews.Placements(c.Query, sheet).Where(p => !p.Content).ToList();
            // A viewportId matching a placed viewport pins the scale to that drawing; an id that
            // matches none falls through.
            if ((e.Str("viewportId") is { } vp ? vps.FirstOrDefault(p => p.Viewport.Id == vp) : null) is { } pin)
                return pin.Drawing.Scale;
            // Next comes the scale attr if it is positive, then the first viewport's scale.
            if (e.NumOrNull("scale") is { } ov and > 0) return ov;
            if (vps.Count > 0) return vps[0].Drawing.Scale;
        }
        // Without a sheet or a query, the scale attr is used if positive, else 100.
        return e.NumOrNull("scale") is { } s and > 0 ? s : 100;
    }

    /// <summary>A round length in metres (1, 2 or 5 times a power of ten) that fits within
    /// <paramref name="paperMm"/> of paper at the given scale.</summary>
    public static double NiceLength(double scale, double paperMm = 80)
    {
        // Fit in metres: 80 mm at 1:100 is 8, step 1, and 5 ≤ 8 gives 5 m. At 1:50 the fit is 4,
        // so 5 fails and 2 m is returned. The 1.0001 factor lets an exact fit pass despite
        // rounding.
        var fit = paperMm * scale / 1000;
        var step = Math.Pow(10, Math.Floor(Math.Log10(fit)));
        foreach (var f in new[] { 5.0, 2.0, 1.0 })
            if (f * step <= fit * 1.0001) return f * step;
        return step;
    }

    /// <summary>How many divisions read well for a length: five for 1 or 5, else four.</summary>
    public static int DivisionsOf(double length)
    {
        // Leading digit of the length: 20 gives 2, so 4 divisions; 0.5 gives 5 and 10 gives 1, so
        // 5 divisions; 3 gives 4 divisions.
        var lead = length / Math.Pow(10, Math.Floor(Math.Log10(length)));
        if (Math.Abs(lead - 2) < 1e-6) return 4;
        return Math.Abs(lead - 5) < 1e-6 || Math.Abs(lead - 1) < 1e-6 ? 5 : 4;
    }

    /// <summary>A chequered scale bar with its division readings, its length and its ratio.</summary>
    private static ViewMark ScaleBarMark(ViewContext c, Entity e)
    {
        var at = Args.PointOf(e.Attrs["at"]!);
        var scale = ScaleOf(c, e);
        var mm = c.Mm;
        // On a paper view, lengths are divided by the scale before drawing; elsewhere they are
        // drawn at model length.
        var f = PaperViews.Is(c.View) ? 1 / scale : 1.0;
        // A positive length attr wins over the computed round length.
        var length = e.NumOrNull("length") is { } l and > 0 ? l : NiceLength(scale);
        // The divisions attr, or the computed count, is truncated to an int and clamped to 1..20.
        var n = Math.Clamp((int)(e.NumOrNull("divisions") ?? DivisionsOf(length)), 1, 20);
        var bar = 2 * mm;
        var text = Standards.ResolveText(c.Book, new());
        var mark = new ViewMark(e.Id);
        // The drawn width of one division.
        var x = length / n * f;
        for (var i = 0; i < n; i++)
        {
            var x0 = at.X + i * x; var x1 = at.X + (i + 1) * x;
            Vec2[] box = [new(x0, at.Y), new(x1, at.Y), new(x1, at.Y + bar), new(x0, at.Y + bar)];
            if (i % 2 == 0) mark.Fills.Add(([box], "#000000")); // the chequered blocks of a bar scale
            mark.Polyline(box, true, ScaleBar, 0.18, "#000000", null);
            // Each block is labelled with its starting reading: length 5 with 5 divisions gives 0,
            // 1, 2, 3 and 4, and the end label adds "5 m".
            mark.Text(new PenText(new(x0, at.Y + bar + mm), Num(length / n * i), 2, 0, "middle", "bottom", false, text.Font, false), "#000000");
        }
        var barEnd = at.X + length * f;
        mark.Text(new PenText(new(barEnd, at.Y + bar + mm), Num(length) + " m", 2, 0, "middle", "bottom", false, text.Font, false), "#000000");
        // The ratio is printed below the bar, with the scale rounded to a whole number.
        mark.Text(new PenText(new(at.X, at.Y - TitleH * mm), $"1:{scale:0}", Label, 0, "start", "bottom", true, text.Font, false), "#000000");
        // The selectable body reaches 4 mm below and 4 mm above the bar.
        Vec2[] body = [new(at.X, at.Y - 4 * mm), new(barEnd, at.Y - 4 * mm), new(barEnd, at.Y + bar + 4 * mm), new(at.X, at.Y + bar + 4 * mm)];
        mark.Hit = (new[] { body }, true); // the whole body selects the bar
        // Both ends of the bar are snap points.
        mark.Snaps.AddRange([at, new(barEnd, at.Y)]);
        mark.Data = new JsonObject { ["scale"] = scale, ["length"] = length, ["divisions"] = n };
        return mark;
    }

    // ---------------------------------------------------------------- commands

    private static Entity ViewOf(ICommandContext ctx, JsonObject a)
    {
        var v = Views.Find(ctx.Model, (string?)a["viewId"] ?? "");
        // A missing view and a 3D view are both rejected.
        if (v is null || v.Str("kind") == "3d")
            throw new CommandException("Which view? A plan, a section, an elevation or a sheet's paper.");
        return v;
    }

    /// <summary>
    /// Reads an [x, y] point, or throws.
    /// </summary>
    private static JsonArray At(JsonNode? n) =>
        Args.TryPoint(n) is { } p ? new(p.X, p.Y) : throw new CommandException("Where? [x, y].");

    /// <summary>
    /// The only legend kinds Apply accepts.
    /// </summary>
    public static readonly string[] LegendKinds = ["materials", "lines"];

    /// <summary>The line layers a legend lists, with the role each is shown as.</summary>
    private static readonly Dictionary<string, string> Roles = new()
    {
        ["CUT"] = "Cut", ["SEEN"] = "Seen", ["HIDDEN"] = "Hidden",
        ["OVERHEAD"] = "Overhead", ["BEYOND"] = "Beyond", ["MEMBRANE"] = "Membrane"
    };

    /// <summary>
    /// Material rows fill Fill and the hatch fields; line rows fill Stroke, Width and Dash.
    /// </summary>
    public sealed record Entry(string Name, string? Fill = null, string? Hatch = null,
                               double HatchScale = 1, double HatchAngle = 0, string? Stroke = null, double Width = 0, double[]? Dash = null);

    /// <summary>The values a key mark's attrs may carry; merged over whatever's already there.</summary>
    private static void Apply(JsonObject attrs, JsonObject a)
    {
        // A kind, when given, must be one of LegendKinds, or the command throws.
        if (a["kind"] is { } kind)
        {
            var k = (string?)kind;
            attrs["kind"] = k is not null && LegendKinds.Contains(k) ? k
                : throw new CommandException($"„{kind}” is not a legend's kind ({string.Join(", ", LegendKinds)}).");
        }
        // An empty or null title removes the stored one; a non-empty title is stored trimmed.
        if (a.ContainsKey("title"))
        {
            var t = (string?)a["title"];
            if (t is { Length: > 0 }) attrs["title"] = t.Trim();
            else attrs.Remove("title");
        }
        if (a.ContainsKey("lang"))
        {
            var l = (string?)a["lang"];
            // The language must be known to DrawingWords, and the value DrawingWords.Known returns
            // is what gets stored.
            if (l is { Length: > 0 }) attrs["lang"] = DrawingWords.Known(l) ?? throw new CommandException($"„{l}” is not a language a legend is written in ({string.Join(", ", DrawingWords.Languages)}).");
            else attrs.Remove("lang");
        }
        foreach (var key in (string[])["length", "scale"])
            if (a.ContainsKey(key))
            {
                // Length and scale must lie strictly between 0 and 1e6. An explicit null removes
                // the key, and anything else throws.
                if (Json.Number(a[key]) is var v && v is > 0 and < 1e6) attrs[key] = v;
                else if (a[key] is null) attrs.Remove(key);
                else throw new CommandException("The " + key + " is a positive number.");
            }
        if (a.ContainsKey("divisions"))
        {
            // Divisions must be 1 to 20 and are stored as an int; an explicit null removes them.
            if (Json.Number(a["divisions"]) is var v and >= 1 and <= 20) attrs["divisions"] = (int)v;
            else if (a["divisions"] is null) attrs.Remove("divisions");
            else throw new CommandException("A scale bar has 1 to 20 divisions.");
        }
        if (a.ContainsKey("viewportId"))
        {
            var v = (string?)a["viewportId"];
            // An empty or null viewportId unpins the bar, so ScaleOf falls back to the scale attr
            // or the first viewport.
            if (v is { Length: > 0 }) attrs["viewportId"] = v;
            else attrs.Remove("viewportId");
        }
    }

    /// <summary>Place a legend or a scale bar, and change existing ones.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("sheet.addLegend", "Legend", (ctx, a) =>
        {
            var v = ViewOf(ctx, a);
            if (!PaperViews.Is(v)) throw new CommandException("A legend goes on a sheet: open the sheet and annotate it.");
            // The kind defaults to materials before Apply, so leaving out kind gives a material
            // legend; the entity name follows the final kind.
            var attrs = new JsonObject { ["viewId"] = v.Id, ["at"] = At(a["at"]), ["kind"] = "materials" };
            Apply(attrs, a);
            var mark = new Entity(ctx.NewId(), "IfcAnnotation", (string?)attrs["kind"] == "lines" ? "Line legend" : "Material legend", attrs, Legend);
            ctx.Add(mark);
            return new JsonObject { ["id"] = mark.Id };
        });
        r.Command("sheet.addScaleBar", "Scale bar", (ctx, a) =>
        {
            var v = ViewOf(ctx, a);
            // Unlike a legend, a scale bar may go on any view that is not 3D.
            var attrs = new JsonObject { ["viewId"] = v.Id, ["at"] = At(a["at"]) };
            Apply(attrs, a);
            var mark = new Entity(ctx.NewId(), "IfcAnnotation", "Scale bar", attrs, ScaleBar);
            ctx.Add(mark);
            return new JsonObject { ["id"] = mark.Id };
        });
        r.Command("sheet.updateKey", "Change legend", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Which legend or scale bar?");
            foreach (var id in ids)
            {
                // Every id must name an existing legend or scale bar annotation, or the command
                // throws.
                if (ctx.Model.Get(id) is not { } mark || mark.Class != "IfcAnnotation" || mark.PredefinedType is not (Legend or ScaleBar))
                    throw new CommandException("Not a legend or a scale bar.");
                // The attrs are cloned, at is replaced only when given, and Apply merges the rest,
                // so keys not mentioned keep their values.
                var attrs = mark.CloneAttrs();
                if (a["at"] is not null) attrs["at"] = At(a["at"]);
                Apply(attrs, a);
                ctx.Replace(mark.With(null, attrs));
            }
            return null;
        });
    }
}
