/*
 * Builds the list of pens a view drawing is painted with. Pens are pooled by a string key of
 * layer, colour, weight and dash, so geometry that resolves to the same look lands in one pen. Of
 * first handles cut polygons and fills, then material and category hatches under one shared
 * segment budget. It then handles lines with their layered style resolution, and finally texts and
 * membranes. Separations uses a per-Class EdgeGrid to find cut lines that lie on two polygons'
 * edges, so they draw lighter. Ordered merges stroke segments and sorts the pens into draw order.
 */
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using System.Globalization;
using System.Linq;

namespace Zensaren.Drawing.Views;

/// <summary>
/// Pen mapping from the <c>ViewDrawing</c> schema: fills, hatches, then lines, texts and
/// membranes, each pen keyed by its layer, colour, weight and dash. A hatch takes the
/// Class's category colour and cut-hatch pattern.
/// </summary>
public static class Pens
{
    /// <summary>Weight (mm) of a separation line.</summary>
    public const double Separation = 0.25;

    /// <summary>Default weights (mm): cut; seen; hidden; overhead; membrane.</summary>
    public static readonly (double Cut, double Seen, double Hidden, double Overhead, double Membrane)
        Default = (0.5, 0.25, 0.18, 0.13, 0.5);

    /// <summary>The ISO 128 weight series.</summary>
    public static readonly double[] IsoWeights = [0.13, 0.18, 0.25, 0.35, 0.5, 0.7, 1.0];
    /// <summary>
    /// Names are checked before any numeric parse, using the default case-sensitive string
    /// comparison, so "Heavy" falls through to the parse and returns null.
    /// </summary>
    private static readonly Dictionary<string, double> Named =
        new() { ["heavy"] = 0.7, ["medium"] = 0.5, ["light"] = 0.25, ["hairline"] = 0.13 };

    /// <summary>Parses a weight (mm or a name); an unknown one is null.</summary>
    public static double? WeightMm(string? weight)
    {
        if (weight == null) return null;
        if (Named.TryGetValue(weight, out var named)) return named;
        // Zero, negative, infinite or unparsable values all give null, so callers fall back to
        // their own defaults.
        if (!double.TryParse(weight, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm)
            || mm <= 0 || !double.IsFinite(mm)) return null;
        // A parsed value snaps to the nearest ISO weight, and MinBy keeps the first of equal
        // distances; for example "0.4" gives 0.35 and "2" gives 1.0.
        return IsoWeights.MinBy(w => Math.Abs(w - mm));
    }

    /// <summary>The weight two ISO steps lighter (for seen edges).</summary>
    public static double SeenWeight(double cut)
    {
        // A weight outside the series gives IndexOf -1 and so index -3, which is clamped to the
        // lightest weight. For example, 0.5 (index 4) gives 0.25, 0.7 gives 0.35 and 0.18 gives
        // 0.13.
        var index = Array.IndexOf(IsoWeights, cut) - 2;
        return IsoWeights[Math.Max(0, index)];
    }

    /// <summary>A Class's own colour in the pale drawing wash.</summary>
    private static string Pale(string css) => HexColor.Mix(css, 0.6);

    /// <summary>
    /// The strokes and fills of a drawing (optionally with one material's patterns), in
    /// draw order. An element colour fills its polygons in a pale wash and strokes its
    /// lines and texts as it is; a category's graphics may replace fills, colours, weights
    /// and cut hatches, or hide a Class.
    /// </summary>
    public static List<Pen> Of(ViewDrawing d, MaterialDrawingResult? m, Options o)
    {
        // Every pen is stored here under its key; pooled returns the stored pen or creates and
        // stores one. Category graphics apply only when the Class maps to a category and the
        // options supply graphics for it.
        var pens = new Dictionary<string, Pen>();
        Pen pooled(string key, Func<Pen> make) => pens.TryGetValue(key, out var p) ? p : pens[key] = make();
        CategoryGraphics? graphicsOf(string cls) =>
            LineStyles.CategoryOf(cls) is { } category && o.Categories != null
            && o.Categories.TryGetValue(category, out var g) ? g : null;

        // Cut polygons are matched to the material result by their index here, so HidePolygons and
        // Fills must use the same numbering as d.Cuts.
        for (var i = 0; i < d.Cuts.Count; i++)
        {
            if (m?.HidePolygons.Contains(i) == true) continue;
            if (graphicsOf(d.Cuts[i].Class)?.Hidden == true) continue;
            var poly = d.Cuts[i];
            // The fill precedence is the element colour (washed pale), then the category fill,
            // then the material's fill. A polygon with none of these draws no fill.
            var paint = o.ElementColors?.GetValueOrDefault(poly.Element) is { } ec ? Pale(ec) : null;
            var fill = paint ?? (graphicsOf(poly.Class)?.FillColor
                ?? (m?.Fills.TryGetValue(i, out var f) == true ? f : null));
            if (fill == null) continue;
            pooled($"fill:{fill}", () => new Pen("FILL", null, 0, fill)).Loops.AddRange(poly.Loops);
        }
        // Fills fall back to their own Color after the element and category colours. A hidden
        // category is skipped even when a colour resolved.
        foreach (var fill in d.Fills ?? [])
        {
            var paint = o.ElementColors?.GetValueOrDefault(fill.Element) is { } fe ? Pale(fe) : null;
            var hex = paint ?? graphicsOf(fill.Class)?.FillColor ?? fill.Color;
            if (hex == null || graphicsOf(fill.Class)?.Hidden == true) continue;
            pooled($"fill:{hex}", () => new Pen("FILL", null, 0, hex)).Loops.AddRange(fill.Loops);
        }

        // Copying the material hatches lets the category passes below rewrite and extend the list
        // without touching m. The budget is shared by every hatch in turn.
        var hatches = new List<MaterialHatch>(m?.Hatches ?? []);
        int budget = o.MaxHatchSegments;
        if (o.Categories != null)
        {
            // A category cut hatch swaps only the pattern and resets the scale to 1. The loops and
            // every other field of the material hatch stay as they were.
            hatches = hatches.Select(MaterialHatch (h) =>
                graphicsOf(h.Class)?.CutHatch is not { } cut ? h : h with
                {
                    Pattern = cut,
                    Scale = 1.0
                }).ToList();
            // A cut polygon of a hatched category gets its own hatch unless a material hatch
            // already holds the very same Loops instance. The test is reference identity, so an
            // equal copy of the loops would still add a second hatch.
            for (var i = 0; i < d.Cuts.Count; i++)
                if (graphicsOf(d.Cuts[i].Class)?.CutHatch is { } cut && (m == null
                                                                  || m.Hatches.All(h =>
                                                                      !ReferenceEquals(
                                                                          h.Loops, d.Cuts[i].Loops))))
                    hatches.Add(new MaterialHatch(d.Cuts[i].Loops, cut, 1.0, null, d.Cuts[i].Class, 0.0,
                        null));
        }

        foreach (var h in hatches)
        {
            // Hidden categories and pattern names the library cannot resolve produce nothing.
            // Stroked hatches are black unless the category sets a line colour.
            if (graphicsOf(h.Class)?.Hidden == true) continue;
            var pattern = HatchLibrary.Find(h.Pattern, o.Patterns);
            if (pattern == null) continue;
            var color = graphicsOf(h.Class)?.LineColor ?? "#000000";
            if (BattHatch.Is(pattern))
            {
                // Batt spacing is 1.2 drawing units converted by the scale; at 1:100 that is 0.12.
                // The remaining budget is clamped at zero, and each hatch subtracts what it
                // produced, so later hatches may get fewer or no segments.
                var segments = BattHatch.Segments(h.Loops.Select(l => (IReadOnlyList<Vec2>)l).ToList(),
                    1.2 * o.Scale / 1000.0, Math.Max(0, budget));
                budget -= segments.Count;
                // A hatch's own pen number resolves through the pen table (or the default table).
                // Without one, it uses the overhead weight of 0.13.
                var battWidth = h.Pen is { } bp
                    ? LineStyles.PenWidth(o.Table ?? LineStyles.DefaultPenTable(), bp, o.Scale)
                    : Default.Overhead;
                pooled($"hatch:{color}:{battWidth}", () => new Pen("HATCH", color, battWidth)).Segments
                    .AddRange(segments.Select(s => (s.A, s.B)));
                continue;
            }
            // Solid patterns become filled HATCH pens with no stroke colour. Their fill comes from
            // the category fill, then the hatch's fill, then the line colour. Ordered ranks these
            // before stroked hatches.
            if (pattern.Solid)
            {
                var solid = graphicsOf(h.Class)?.FillColor ?? h.Fill ?? color;
                pooled($"solid:{solid}", () => new Pen("HATCH", null, 0, solid)).Loops
                    .AddRange(h.Loops);
                continue;
            }
            // The pattern scale is the hatch's scale times the drawing scale over 1000, and the
            // second result of Segments is discarded.
            var (hatchSegments, _) = HatchFill.Segments(
                h.Loops.Select(l => (IReadOnlyList<Vec2>)l).ToList(), pattern,
                new HatchOptions(h.Scale * o.Scale / 1000.0, h.Angle, h.Origin, Math.Max(0, budget)));
            budget -= hatchSegments.Count;
            var width = h.Pen is { } hp
                ? LineStyles.PenWidth(o.Table ?? LineStyles.DefaultPenTable(), hp, o.Scale)
                : Default.Overhead;
            pooled($"hatch:{color}:{width}", () => new Pen("HATCH", color, width)).Segments
                .AddRange(hatchSegments.Select(s => (s.A, s.B)));
        }

        // Separations are computed once for the whole drawing and indexed the same way as d.Lines.
        var separations = Separations(d);
        for (var i = 0; i < d.Lines.Count; i++)
        {
            if (m?.DropLines.Contains(i) == true) continue;
            var line = d.Lines[i];
            var graphics = graphicsOf(line.Class);
            var sep = line.Role == "cut" && separations.Contains(i);
            // Only cut lines can count as separations. Lines in hidden categories are dropped, and
            // so are hidden-role lines when the options turn hidden lines off.
            if (graphics?.Hidden == true || (!o.HiddenLines && line.Role == "hidden")) continue;
            // The resolver's style, a separation's override, the line's own style over them,
            // then its element's attributes where still unset.
            var st = o.LineStyle?.Invoke(line.Role, line.Class, line.Element);
            // The separation style overrides the role style field by field; any field it leaves
            // null keeps the role's value.
            if (sep && o.LineStyle?.Invoke("separation", line.Class, line.Element) is { } sepStyle)
                st = new ResolvedLine(sepStyle.WidthMm ?? st?.WidthMm, sepStyle.Color ?? st?.Color,
                    sepStyle.Dash ?? st?.Dash);
            // A non-empty explicit line style wins over the resolver for each field it sets. Its
            // pen number becomes a width through the pen table.
            if (line.Style is { Empty: false } es)
                st = new ResolvedLine(es.Pen is { } spen
                    ? LineStyles.PenWidth(o.Table ?? LineStyles.DefaultPenTable(), spen, o.Scale)
                    : st?.WidthMm, es.Color ?? st?.Color,
                    es.Pattern != null ? Dashes.Of(es.Pattern, o.LineTypes) : st?.Dash);
            // The line's own attributes only fill fields still unset. Its pen is used only when
            // the category sets no line weight, and its colour only when the category sets no line
            // colour.
            if (line.Own is { Empty: false } own)
                st = new ResolvedLine(
                    st?.WidthMm
                    ?? (graphics?.LineWeight == null && own.Pen is { } v
                        ? LineStyles.PenWidth(o.Table ?? LineStyles.DefaultPenTable(), v, o.Scale)
                        : null),
                    st?.Color ?? (graphics?.LineColor == null ? own.Color : null),
                    st?.Dash ?? (own.Pattern != null ? Dashes.Of(own.Pattern, o.LineTypes) : null));
            // The element colour beats both the resolved style colour and the category colour.
            var color = o.ElementColors?.GetValueOrDefault(line.Element) ?? st?.Color
                        ?? graphics?.LineColor;
            // This handles the "cut" role and any role not matched below, and gives them either
            // the CUT or the SEEN layer.
            Pen SeenOrCut()
            {
                var cut = line.Role == "cut";
                var c = color ?? "#000000";
                // Without a resolved width, a category weight applies as is to cut lines and two
                // steps lighter to separations and seen lines. For example, "heavy" (0.7) gives
                // cut 0.7 and seen 0.35. With no category weight, the defaults are 0.25, 0.5 and
                // 0.25.
                var w = st?.WidthMm ?? (WeightMm(graphics?.LineWeight) is { } dw ? (sep ? SeenWeight(dw) : cut ? dw : SeenWeight(dw))
                    : sep ? Separation : cut ? Default.Cut : Default.Seen);
                // An empty dash array is treated as solid, the same as null.
                var dash = st?.Dash is { Length: > 0 } sd ? sd : null;
                return pooled($"{(cut ? "cut" : "seen")}:{c}:{w}:{DashKey(dash)}",
                    () => new Pen(cut ? "CUT" : "SEEN", c, w, null, dash)); // null = solid
            }
            // Each role has its own defaults: hidden is grey at 0.18 with dash 1.5/1, overhead is
            // at 0.175 (0.25 × 0.7) with dash 2/1, and beyond is at 0.13 and solid unless a
            // non-empty dash is resolved.
            var pen = line.Role switch
            {
                "hidden" => pooled($"hidden:{color ?? "#666666"}:{st?.WidthMm ?? Default.Hidden}:{DashKey(st?.Dash ?? [1.5, 1])}",
                    () => new Pen("HIDDEN", color ?? "#666666", st?.WidthMm ?? Default.Hidden, null,
                        st?.Dash ?? [1.5, 1])),
                "overhead" => pooled($"overhead:{color ?? "#888888"}:{st?.WidthMm ?? Default.Seen * 0.7}:{DashKey(st?.Dash ?? [2, 1])}",
                    () => new Pen("OVERHEAD", color ?? "#888888", st?.WidthMm ?? Default.Seen * 0.7,
                        null, st?.Dash ?? [2, 1])),
                "beyond" => pooled($"beyond:{color ?? "#9ca3af"}:{st?.WidthMm ?? Default.Overhead}:{DashKey(st?.Dash)}",
                    () => new Pen("BEYOND", color ?? "#9ca3af", st?.WidthMm ?? Default.Overhead, null,
                        st?.Dash is { Length: > 0 } ? st.Dash : null)),
                _ => SeenOrCut()
            };
            // The segment goes onto whichever pooled pen the line resolved to, so identical styles
            // share a single pen.
            pen.Segments.Add((line.A, line.B));
        }

        foreach (var t in d.Texts ?? [])
        {
            if (graphicsOf(t.Class)?.Hidden == true) continue;
            var color = o.ElementColors?.GetValueOrDefault(t.Element) ?? graphicsOf(t.Class)?.LineColor
                        ?? t.Color ?? "#000000";
            // A positive model height converts to drawing units by the scale; for example, 0.25 at
            // 1:100 gives 2.5. A missing or non-positive height uses 2.5 directly.
            var height = t.Height is > 0 and var th ? th * 1000.0 / o.Scale : 2.5;
            // Text pens are pooled by colour alone and carry a width of 0.
            var pen = pooled("text:" + color, () => new Pen("TEXT", color, 0, null));
            pen.Texts.Add(new PenText(t.At, t.Text, Math.Round(height, 3), t.Angle, "start", "bottom",
                false, "sans", false));
        }
        // All membrane segments share one dashed pen at the membrane weight.
        if (m?.Membranes is { Count: > 0 } memb)
            pooled("membrane", () => new Pen("MEMBRANE", "#000000", Default.Membrane, null, [3, 1.5]))
                .Segments.AddRange(memb);

        return Ordered(pens);
    }
    /// <summary>
    /// Both null and an empty dash map to "", so their pens share keys.
    /// </summary>
    internal static string DashKey(double[]? dash) => dash == null ? "" : string.Join(" ", dash);

    /// <summary>
    /// Options for <see cref="Of"/> and everything built on it: the scale (1:scale); whether
    /// hidden lines draw; the line styles' resolver; the categories' own drawings; the
    /// patterns the hatches name (null = the built-ins); the cap on hatch segments (an
    /// elevation of a densely clad building would otherwise be enormous).
    /// </summary>
    public sealed record Options(
        double Scale = 100, bool HiddenLines = true, LineStyles.Resolver? LineStyle = null,
        IReadOnlyDictionary<string, CategoryGraphics>? Categories = null,
        IReadOnlyList<HatchPattern>? Patterns = null, int MaxHatchSegments = 60000,
        IReadOnlyDictionary<string, string>? ElementColors = null,
        LineStyles.PenTable? Table = null, IReadOnlyList<LineTypeDef>? LineTypes = null);

    /// <summary>
    /// Stores edges in square cells of 0.5. Each edge is registered in the cells of sample points
    /// taken every 0.25 along it, so a lookup near a point finds the edges passing close to it.
    /// </summary>
    private sealed class EdgeGrid
    {
        public void Add(int poly, Vec2 a, Vec2 b)
        {
            var id = _edges.Count;
            _edges.Add((poly, a, b));
            // The sample count is capped at one million. A zero-length edge gets a single sample
            // at its start.
            var steps = (int)Math.Min(1_000_000, Math.Ceiling((b - a).Length / Separation));
            (long X, long Y)? last = null;
            for (var i = 0; i <= steps; i++)
            {
                var key = Key(steps == 0 ? a : a + (b - a) * (i / (double)steps));
                // A straight edge cannot re-enter a cell it has left, so skipping repeated keys
                // and a trailing duplicate id keeps each edge at most once per cell.
                if (last == key) continue;
                last = key;
                if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = [];
                if (list.Count != 0 && list[^1] == id) continue;
                list.Add(id);
            }
        }

        public void Holding(Vec2 p, Vec2 q, HashSet<int> polys)
        {
            // Only the 3×3 block of cells around pq's midpoint is searched. Polygons already
            // collected are skipped before the costlier OnEdge test.
            var (cx, cy) = Key((p + q) * 0.5);
            for (long x = cx - 1; x <= cx + 1; x++)
                for (long y = cy - 1; y <= cy + 1; y++)
                    if (_cells.TryGetValue((x, y), out var list))
                        foreach (var id in list)
                            if (!polys.Contains(_edges[id].Poly)
                                && OnEdge(p, q, _edges[id].A, _edges[id].B))
                                polys.Add(_edges[id].Poly);
        }

        /// <summary>
        /// The cell index floors each coordinate over the cell size; for example (1.2, -0.3) falls
        /// in cell (2, -1).
        /// </summary>
        private static (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / Cell), (long)Math.Floor(p.Y / Cell));
        private const double Cell = 0.5;
        private readonly List<(int Poly, Vec2 A, Vec2 B)> _edges = [];
        private readonly Dictionary<(long, long), List<int>> _cells = new();
    }

    /// <summary>
    /// Cut lines held by the edges of two or more polygons of the same Class (collinear,
    /// overlapping, within the tolerance): the separations between adjoining cut parts,
    /// drawn as thin relief.
    /// </summary>
    public static HashSet<int> Separations(ViewDrawing d)
    {
        var result = new HashSet<int>();
        // There is one grid per Class, so edges of polygons from different Classes never make a
        // separation. Each loop is closed by wrapping its last point back to the first.
        var grids = new Dictionary<string, EdgeGrid>();
        for (var i = 0; i < d.Cuts.Count; i++)
        {
            var poly = d.Cuts[i];
            if (!grids.TryGetValue(poly.Class, out var grid)) grids[poly.Class] = grid = new();
            foreach (var loop in poly.Loops)
                for (var j = 0; j < loop.Length; j++)
                    grid.Add(i, loop[j], loop[(j + 1) % loop.Length]);
        }
        // The buffer is reused for every line and cleared before each lookup.
        var buffer = new HashSet<int>();
        for (var i = 0; i < d.Lines.Count; i++)
        {
            var line = d.Lines[i];
            if (line.Role != "cut" || !grids.TryGetValue(line.Class, out var grid)) continue;
            buffer.Clear();
            grid.Holding(line.A, line.B, buffer);
            // A cut line counts only if edges of two or more distinct polygons hold it.
            if (buffer.Count >= 2) result.Add(i);
        }
        return result;
    }

    /// <summary>
    /// Whether the segment pq stands on its edge a–b entirely — collinear within the
    /// tolerance and between its ends.
    /// </summary>
    private static bool OnEdge(Vec2 p, Vec2 q, Vec2 a, Vec2 b)
    {
        var u = b - a;
        var len = u.Length;
        // Degenerate edges are rejected before dividing by their length.
        if (len < 1e-9) return false;
        var unit = u * (1 / len);
        bool Holds(Vec2 x)
        {
            var rel = x - a;
            // A point holds when its perpendicular offset from the edge line is at most 1e-4 and
            // its position along the edge is within the ends, with 1e-4 of slack. For example,
            // with edge (0,0)–(2,0), the point (0.5, 0.00005) holds.
            if (Math.Abs(Vec2.Cross(unit, rel)) > 1e-4) return false;
            var t = Vec2.Dot(unit, rel);
            return t >= -1e-4 && t <= len + 1e-4;
        }

        return Holds(p) && Holds(q);
    }

    private static List<Pen> Ordered(Dictionary<string, Pen> pens)
    {
        // Ranks fills first, then solid hatches, then stroked hatches and the line layers up to
        // membranes. CUT and TEXT fall to the last rank, so they draw on top.
        int Order(Pen p) => p.Layer switch
        {
            "FILL" => 0,
            "HATCH" => p.Fill != null ? 1 : 2,
            "BEYOND" or "HIDDEN" => 3,
            "OVERHEAD" => 4,
            "SEEN" => 5,
            "MEMBRANE" => 6,
            _ => 7
        };
        // Only non-hatch pens with at least two segments are merged, with a tolerance of 1e-5.
        // Hatch segments stay exactly as generated.
        foreach (var pen in pens.Values.Where(p => p.Layer != "HATCH" && p.Segments.Count > 1))
        {
            var merged = LineMerge.Merge(pen.Segments, 1e-5);
            pen.Segments.Clear();
            pen.Segments.AddRange(merged);
        }
        // OrderBy is stable, so pens of equal rank keep the order the dictionary enumerates them
        // in.
        return pens.Values.OrderBy(Order).ToList();
    }
}
