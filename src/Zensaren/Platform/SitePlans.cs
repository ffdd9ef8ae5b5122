using System.Globalization;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Vec3 = Zensaren.Geometry.Vec3;

namespace Zensaren.Platform;

/// <summary>Site plans and location plans — a plan of the building placed in its site.
///
/// <para>
/// A site plan (<c>situation</c>) and a location plan (<c>location</c>) are a <c>ZensarenView</c> of
/// <c>kind</c> <c>plan</c> whose <c>site</c> attribute names the purpose, at a small scale.
/// </para>
///
/// <para>
/// What this class adds are the annotations: the footprints of what stands on the ground, filled in the
/// project colour (when the view highlights them), the georeferenced <b>grid</b> in map metres, the
/// <b>north</b> arrow (a library symbol when there is one and a plain one when there is not), and the
/// <b>scale bar</b>.
/// </para>
/// </summary>
public static class SitePlans
{
    /// <summary>What a site plan shows.</summary>
    public const string Situation = "situation";
    /// <summary>What a location plan shows.</summary>
    public const string LocationPlan = "location";
    /// <summary>The allowed purposes.</summary>
    public static readonly string[] Purposes = { Situation, LocationPlan };

    /// <summary>An element whose top lies at or below this level is <em>below</em> the site — a basement —
    /// and leaves no footprint.</summary>
    public const double Underground = -0.01; // m
    /// <summary>The colour the footprints are filled in.</summary>
    public const string ProjectColor = "#c62828";

    // The annotations' layer and ink.
    private const string Layer = "SITE";
    private const string Ink = "#000000";

    // ------------------------------------------------------------------ marks

    /// <summary>The purpose of a view, or <c>null</c> when it is not a site plan (or a location plan).</summary>
    public static string? Of(Entity? view) =>
        view is not null && view.Str("kind") is "plan" or null
        && view.Str("site") is { } p && Purposes.Contains(p) ? p : null;

    /// <summary>The default scale of a purpose — metres are small. 1:500 (situation) / 1:2000 (location).</summary>
    public static double DefaultScale(string purpose) => purpose == LocationPlan ? 2000 : 500;

    /// <summary>The name given to a new view of a purpose.</summary>
    public static string DefaultName(string purpose) => purpose == LocationPlan ? "Location plan" : "Site plan";

    /// <summary>The storey a site plan is generated against: the one the <c>IfcGeographicElement</c>s are in,
    /// else the one nearest ground level.</summary>
    public static Entity? Host(IModelView m)
    {
        // The first geographic element whose storey is an IfcBuildingStorey decides the host.
        // Elements in other containers are passed over.
        foreach (var element in m.OfClass("IfcGeographicElement"))
            if (Spatial.StoreyOf(m, element.Id) is { Class: "IfcBuildingStorey" } host) return host;
        // Storeys ordered by distance of their elevation from zero, with ties going to the lower
        // one: between -3 and +3 the -3 storey wins. This is null when the model has no storeys.
        return Spatial.Storeys(m).OrderBy(s => Math.Abs(s.Num("elevation"))).ThenBy(s => s.Num("elevation")).FirstOrDefault();
    }

    /// <summary>A view's switch (the north arrow, the scale bar): shown unless decidedly <c>false</c>.</summary>
    private static bool Flag(Entity view, string key) =>
        view.Attrs[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) ? b : true;

    /// <summary>Whether the view carries a north arrow (a library symbol, or a plain one).</summary>
    public static bool NorthArrow(Entity view) => Flag(view, "northArrow");
    /// <summary>Whether the view carries a scale bar.</summary>
    public static bool ScaleBar(Entity view) => Flag(view, "scaleBar");

    /// <summary>Whether the footprints are drawn — set, else yes for a location plan and no for a site plan.</summary>
    public static bool Highlight(Entity view) =>
        view.Attrs["highlight"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) ? b : Of(view) == LocationPlan;

    /// <summary>The grid's step, in metres — set, else one tenth of the scale (50 m at 1:500, 200 m at 1:2000).</summary>
    public static double GridStep(Entity view) => view.NumOrNull("gridStep") ?? (view.NumOrNull("scale") ?? 500) / 10;

    // ------------------------------------------------------------------ create / edit

    /// <summary>The attributes of a new site plan — its <c>ZensarenView</c>.</summary>
    public static (System.Text.Json.Nodes.JsonObject Attrs, string Name) New
        (string purpose, string storeyId, double? scale, string? name)
    {
        var a = new System.Text.Json.Nodes.JsonObject { ["kind"] = "plan", ["site"] = purpose, ["storeyId"] = storeyId };
        a["scale"] = scale ?? DefaultScale(purpose);
        a["cutHeight"] = Views.DefaultCut;
        return (a, name ?? DefaultName(purpose));
    }

    /// <summary>Set a site plan's purpose, its grid step, its highlight and its visibility switches. A field
    /// absent from <paramref name="a"/> is left untouched; a grid step or highlight that is not a value reverts to the default.</summary>
    public static void Set(ICommandContext ctx, System.Text.Json.Nodes.JsonObject a)
    {
        // A missing id looks up the empty string, which falls through to the not-a-site-plan
        // error.
        var view = ctx.Model.Get((string?)a["id"] ?? "");
        if (view is null || view.Class != "ZensarenView" || Of(view) is null)
            throw new CommandException("Not a site plan.");
        // Edits go to a copy; the view is only changed through the single Replace at the end.
        var attrs = view.CloneAttrs();
        if ((string?)a["site"] is { } s)
        {
            if (!Purposes.Contains(s)) throw new CommandException("A site view is a site plan (situation) or a location plan (location).");
            attrs["site"] = s;
        }
        if (a.ContainsKey("gridStep"))
        {
            var v = Json.Number(a["gridStep"]);
            // Zero is allowed and means no grid. Null passes the check and is removed below, so
            // the step falls back to a tenth of the scale.
            if (v is { } n && (n < 0 || !double.IsFinite(n))) throw new CommandException("The grid's step is 0 (none) or more.");
            if (v is null) attrs.Remove("gridStep"); else attrs["gridStep"] = v.Value;
        }
        if (a.ContainsKey("highlight"))
        {
            // A non-boolean value, null included, drops the setting, so the default for the
            // purpose applies again.
            if (a["highlight"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b)) attrs["highlight"] = b;
            else attrs.Remove("highlight");
        }
        foreach (var key in new[] { "northArrow", "scaleBar" })
            if (a[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b))
                if (b) attrs.Remove(key); else attrs[key] = false;
        ctx.Replace(view.With(null, attrs));
    }

    // ------------------------------------------------------------------ annotations

    /// <summary>A round number for a length on the sheet: 1, 2 or 5 times a power of ten — the scale bar's
    /// figures.</summary>
    public static double Nice(double x)
    {
        // Zero, negative values and NaN all give 1, so the caller always gets a positive length.
        if (!(x > 0)) return 1;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(x)));
        var n = x / magnitude;
        // The mantissa is rounded down to 1, 2 or 5. For example 37 gives 20, 60 gives 50 and 9.9
        // gives 5.
        return (n >= 5 ? 5 : n >= 2 ? 2 : 1) * magnitude;
    }

    private static string F0(double v) => v.ToString("0", CultureInfo.InvariantCulture);
    // -- grouping thousands with ' ', regardless of the machine's culture: these are drawn figures --
    private static string Grouped(double v) => Math.Round(v).ToString("#,0", CultureInfo.InvariantCulture).Replace(",", " ");

    /// <summary>The view's annotations in plan coordinates: the footprints (when highlighted), the grid, the
    /// north arrow (a library symbol, or a plain one when the library has none) and the scale bar.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // The drawable area of the sheet; none, when it is empty.
        if (c.Kind != "plan" || Of(c.View) is null || c.Drawing.Bounds is not { } bb) yield break;
        var text = Standards.ResolveText(c.Book, new System.Text.Json.Nodes.JsonObject());
        var mm = c.Mm;
        // The frame everything here is laid out in: the drawable area, 8 mm wider on every side.
        var lo = bb.Lo - new Vec2(8 * mm, 8 * mm);
        var hi = bb.Hi + new Vec2(8 * mm, 8 * mm);

        // -- the footprints of what stands on the ground ----------
        if (Highlight(c.View))
            if (Footprints(c) is { } foot) yield return foot;

        // -- the grid, in map metres (only georeferenced places are coordinated) --
        var step = GridStep(c.View);
        // The step is checked first, so a step of 0 skips the georeference test.
        if (step > 0 && GeoRef.Georeferenced(c.Model))
            if (Grid(c, lo, hi, step, text) is { } g) yield return g;

        if (NorthArrow(c.View))
        {
            // -- the north arrow: the library symbol of that name, or a plain one --
            var theta = (Location.Base(c.Model).NorthAngle ?? 0) * Math.PI / 180;
            // The north angle in degrees turns the sheet's up vector. An angle of 0 gives (0,1);
            // 90 gives (-1,0).
            var up = new Vec2(-Math.Sin(theta), Math.Cos(theta));    // map north, on the sheet
            // This is the clockwise perpendicular of up: (0,1) gives (1,0).
            var right = new Vec2(up.Y, -up.X);                       // to its right on the sheet
            var r = 7.0 * mm;
            // The arrow's centre sits outside the frame's right edge, 4 mm plus the radius beyond
            // it, so the circle clears the frame, and a radius plus 6 mm below its top.
            var centre = new Vec2(hi.X + 4 * mm + r, hi.Y - r - 6 * mm);
            var m = new ViewMark();
            if (SymbolSlots.SymbolFor(c.Model, "northArrow", c.View) is { } symbol)
            {
                SymbolSlots.Draw(c, m, symbol, centre, up, false, 1, Layer, Ink, _ => (false, null));
                yield return m;
            }
            else
            {
                m.Polyline(ViewMark.Circle(centre, r), true, Layer, Pens.Default.Overhead, Ink, null);
                var north = centre + up * (r * 1.25);
                var south = centre - up * (r * 0.80);
                var west = centre - up * (r * 0.45) - right * (r * 0.45);
                var east = centre - up * (r * 0.45) + right * (r * 0.45);
                m.Polyline(new[] { north, east, south, west }, true, Layer, Pens.Default.Overhead, Ink, null);
                // Only the east half of the diamond is filled, giving the usual half-dark needle.
                m.Fills.Add(([[north, east, south]], Ink));
                m.Text(new PenText(north + up * (2.5 * mm), "N", text.Height * 1.2, 0, "middle", "bottom", true, text.Font), Ink);
                yield return m;
            }
        }

        // -- the scale bar: five segments under the drawable area, at the sheet's own scale --
        if (ScaleBar(c.View))
        {
            var length = Nice(60 * mm);           // ~60 mm on the sheet, a round length
            var seg = length / 5;
            var h = 1.5 * mm;
            // The bar hangs 6 mm below the frame's lower left corner.
            var origin = new Vec2(lo.X, lo.Y - 6 * mm);
            var m = new ViewMark();
            for (var i = 0; i < 5; i++)
            {
                var a = origin + new Vec2(i * seg, 0);
                var b = origin + new Vec2((i + 1) * seg, h);
                var quad = new[] { a, new Vec2(b.X, a.Y), b, new Vec2(a.X, b.Y) };
                m.Polyline(quad, true, Layer, Pens.Default.Overhead, Ink, null);
                // Segments 0, 2 and 4 are filled, so the bar alternates dark and light, starting
                // and ending dark.
                if (i % 2 == 0) m.Fills.Add(([quad], Ink));
            }
            foreach (var (x, label) in new[]
            {
                (0.0, "0"), (length / 2, F0(length / 2)) , (length, $"{F0(length)} m"),
            })
                m.Text(new PenText(origin + new Vec2(x, h + 1.2 * mm), label, text.Height * 0.8, 0, "middle", "bottom", false, text.Font), Ink);
            // The scale, under the bar.
            m.Text(new PenText(origin + new Vec2(0, -2.5 * mm), $"1:{F0(c.Scale)}", text.Height * 0.8, 0, "start", "top", false, text.Font), Ink);
            yield return m;
        }
    }

    /// <summary>The footprints of what stands on the ground: the upward faces of every element in a storey
    /// (not openings, spaces or the site's own classes) that reaches above the ground, filled in the project
    /// colour.</summary>
    private static ViewMark? Footprints(ViewContext c)
    {
        if (c.Geometry is null) return null;
        // This is drawn beneath the model's cut lines so the fill does not hide them.
        var mark = new ViewMark { Under = true };       // under the model's cuts — it is context
        foreach (var element in c.Model.Entities)
        {
            if (element.Class is "IfcOpeningElement" or "IfcSpace" || SiteClasses.Contains(element.Class)) continue;
            if (Spatial.StoreyOf(c.Model, element.Id) is null) continue;
            if (c.Geometry.Invoke(element.Id) is not { } geom) continue;
            foreach (var part in geom.Parts)
            {
                // A part entirely below the ground — a basement — leaves no footprint.
                var solid = part.Solid;
                if (Measure.Bounds(solid) is not { } bounds) continue;
                // High is the upper corner of the box, so only parts whose top is at or below
                // -0.01 m are skipped. A part that crosses the ground still counts.
                if (bounds.High.Z <= Underground) continue;
                foreach (var face in solid.Faces)
                {
                    // The 0.05 threshold drops vertical and downward faces and keeps even slight
                    // slopes.
                    if (face.Normal.Z < 0.05) continue;                 // upward (sloping) faces only
                    // Fewer than three vertices enclose no area.
                    if (face.Outer.Length < 3) continue;
                    List<IReadOnlyList<Vec2>> rings =
                        [face.Outer.Select(i => solid.Vertices[i].Xy).ToArray()];
                    foreach (var hole in face.Holes) rings.Add(hole.Select(i => solid.Vertices[i].Xy).ToArray());
                    mark.Fills.Add((rings, ProjectColor));
                }
            }
        }
        // Null rather than an empty mark, so no empty layer is yielded.
        return mark.Fills.Count > 0 ? mark : null;
    }

    /// <summary>The georeferenced grid: a cross at every map point on the step inside the frame, the eastings
    /// labelled at the lowest cross of each column and the northings at the leftmost cross of each row. None
    /// when there would be more than 60 steps either way, or no cross at all.</summary>
    private static ViewMark? Grid(ViewContext c, Vec2 lo, Vec2 hi, double step, TextStyle text)
    {
        var m = c.Model;
        var corners = new[] { lo, new Vec2(hi.X, lo.Y), hi, new Vec2(lo.X, hi.Y) }.Select(p => GeoRef.ToMap(m, p)).ToList();
        // Rounds up to the first multiple of the step at or above the smallest easting. With step
        // 50 and a minimum of 1234 it gives 1250.
        var eFrom = Math.Ceiling(corners.Min(p => p.E) / step) * step;
        var eTo = corners.Max(p => p.E);
        var nFrom = Math.Ceiling(corners.Min(p => p.N) / step) * step;
        var nTo = corners.Max(p => p.N);
        // This caps the grid at 60 steps each way, so a small step on a large frame cannot produce
        // thousands of crosses. A frame narrower than one step gives a negative span and still
        // passes.
        if ((eTo - eFrom) / step > 60 || (nTo - nFrom) / step > 60) return null;
        // The difference of two mapped points gives map east's direction and length on the sheet.
        var east = GeoRef.ToPlan(m, 1, 0) - GeoRef.ToPlan(m, 0, 0);   // map east, on the sheet
        // Map north is map east turned a quarter turn counter-clockwise on the sheet. With east
        // (1,0), north is (0,1).
        var north = new Vec2(-east.Y, east.X);
        var arm = 2.5 * c.Mm;
        var mark = new ViewMark();
        var crosses = new List<(Vec2 At, double E, double N)>();
        // The 1e-9 slack keeps a line lying exactly on the maximum from being lost to rounding in
        // the repeated additions.
        for (var e = eFrom; e <= eTo + 1e-9; e += step)
            for (var n = nFrom; n <= nTo + 1e-9; n += step)
            {
                var q = GeoRef.ToPlan(m, e, n);
                // The corners' map extent is a box around a possibly rotated frame, so some points
                // fall outside the frame and are dropped here.
                if (q.X < lo.X || q.Y < lo.Y || q.X > hi.X || q.Y > hi.Y) continue;
                mark.Line(q - east * arm, q + east * arm, Layer, Pens.Default.Overhead, Ink, null);
                mark.Line(q - north * arm, q + north * arm, Layer, Pens.Default.Overhead, Ink, null);
                crosses.Add((q, e, n));
            }
        // When no cross falls inside the frame there are no labels to place, so no mark is made.
        if (crosses.Count == 0) return null;
        var size = text.Height * 0.7;
        var gap = 1.2 * c.Mm;
        foreach (var column in crosses.GroupBy(x => x.E))
        {
            // An easting label goes at its column's lowest cross, offset down and to the right.
            var at = column.MinBy(x => x.At.Y);
            mark.Text(new PenText(at.At + new Vec2(gap, -gap), $"E {Grouped(column.Key)}", size, 0, "start", "top", false, text.Font), Ink);
        }
        foreach (var row in crosses.GroupBy(x => x.N))
        {
            // A northing label goes at its row's leftmost cross, offset up and to the right.
            var at = row.MinBy(x => x.At.X);
            mark.Text(new PenText(at.At + new Vec2(gap, gap), $"N {Grouped(row.Key)}", size, 0, "start", "bottom", false, text.Font), Ink);
        }
        return mark;
    }

    /// <summary>The site's own classes — the ground and its entourage — which leave no footprint.</summary>
    public static readonly HashSet<string> SiteClasses = new() { "IfcGeographicElement", "IfcPavement", "ZensarenPlanting", "ZensarenSiteFeature", "ZensarenEntourage" };
}

/// <summary>A host element's temporary life — a value, compared like any other.</summary>
/// <param name="Element">The element that wears it.</param>
/// <param name="Kind">Its kind.</param>
/// <param name="Hosts">The elements it may stand on.</param>
/// <param name="StripAfter">When it is removed.</param>
/// <param name="UntilLast">Whether it holds until the host's last placement.</param>
public sealed record TemporaryLife(string Element, string Kind, IReadOnlyList<string> Hosts, int StripAfter, bool UntilLast);
