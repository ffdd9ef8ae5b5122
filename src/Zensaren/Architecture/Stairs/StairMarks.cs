/*
 * Builds the stair symbols shown on plan views. For each stair on the view's storey that is not
 * hidden or filtered out, it resolves the stair's geometry and draws several parts. These are the
 * outline, walk and break lines, with pens from StairPens. It also adds riser numbers, an "UP"
 * text and a three-line dimension label, and emits each railing side as a mark of its own.
 * StepCentres, NumberSize and NumberSpots form a chain: step centres are moved beside the step and
 * clear of walk paths, in circles sized to the narrowest span. The cut height comes from the view
 * range unless SitePlans returns a value, and it decides what is drawn as overhead or left out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensaren.Architecture.Schedules;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>Stair symbols on plan views, from the stairs' properties.</summary>
public static class StairMarks
{
    /// <summary>
    /// Lazily yields, per shown stair, its railing marks first and then the stair's own mark; views
    /// other than "plan" yield nothing.
    /// </summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (c.Kind != "plan") yield break;
        var m = c.Model; string storeyId = c.View.Str("storeyId");
        var hidden = (c.View.Attrs["hiddenElements"] as System.Text.Json.Nodes.JsonArray)
            ?.Select(x => (string?)x).OfType<string>().ToHashSet() ?? new();
        var graphics = VisibilityGraphics.Of(m, c.View);
        // A stair counts only if it is not in the view's hidden list, not hidden by visibility
        // graphics, and on the same storey as the view.
        bool Shown(Entity s) => !hidden.Contains(s.Id) && !graphics.Hides(s) && Spatial.StoreyOf(m, s.Id)?.Id == storeyId;
        TextStyle style = Standards.TextOf(c.Book, Standards.DefaultRoomTag.TextStyle);
        // When SitePlans finds a value for the view, no cut height is used: outlines, breaks and
        // railings are skipped and only numbers, "UP" and the label remain.
        bool cut = SitePlans.Of(c.View) != null;
        double? cutHeight = cut ? null : Views.Range(m, c.View).Cut;
        var filters = c.Services?.All<IViewElementFilter>() ?? [];
        var stairs = m.OfClass("IfcStair").Where(Shown).ToList();
        if (stairs.Count == 0) yield break;
        var pens = new StairPens(c, graphics, stairs);
        foreach (Entity stair in stairs)
        {
            // The first filter that returns a result decides; a result whose first part is true
            // drops the stair, otherwise its colour goes ahead of every other pen colour.
            var filter = filters.Select(f => f.For(m, c.View, stair)).FirstOrDefault(x => x is not null);
            if (filter is (true, _)) continue;
            var resolved = StairBuilder.Resolve(m, stair);
            if (resolved is null) continue;
            var (r, place, spec) = resolved.Value;
            // Default symbols used when the stair's spec carries none.
            StairPlanSymbols ps = spec.Symbols ?? new StairPlanSymbols(false, false, true, "dashed", "zigzag");
            var mark = new ViewMark(stair.Id);
            Vec2 ToView(Vec2 local) => c.Map(place.World(local), place.Z0);
            double? cutRelative = cutHeight - place.Z0;                             // the cut, in the stair's own levels
            // Example: cut at 1.2 with the stair based at 0.3 gives 0.9; with no cut height the
            // lifted subtraction stays null.
            var plan = StairPlan.Of(r, cutRelative, ps.AboveCut, ps.Break, 3 * c.Mm);
            if (!cut)
            {
                var outline = pens.Of(stair, "projection", filter?.Color);
                var above = pens.Of(stair, "overhead", filter?.Color);
                foreach (StairPlanLine run in plan.Lines.Concat(plan.Walk))
                {
                    // Lines flagged as above the cut take the overhead pen and layer, all others
                    // the projection pen.
                    var (width, color, dash) = run.Above ? above : outline;
                    mark.Polyline(run.Points.Select(ToView).ToList(), run.Closed,
                        run.Above ? "STAIR-OVERHEAD" : "STAIR", width, color, dash);
                }
                // Break symbols are always solid, in the projection width and colour.
                foreach (Vec2[] brk in plan.Breaks)
                    mark.Polyline(brk.Select(ToView).ToList(), false, "STAIR", outline.Width, outline.Color, null);
            }
            string textColor = style.Color ?? "#000000";
            // Text size has a floor of 1.8: style height 2.5 gives 2.0, while 2.0 would give 1.6
            // and is raised to 1.8.
            double dist = System.Math.Max(1.8, style.Height * 0.8);
            if (ps.Numbers)
            {
                // The wanted radius is 0.9 of the text size in view units, and the gap is one
                // millimetre unit; size converts the fitted radius back, so it equals dist unless
                // NumberSize shrank it.
                var (radius, gap) = NumberSize(r, dist * c.Mm * 0.9, c.Mm);
                double size = radius / (c.Mm * 0.9);
                foreach (var (spot, number) in NumberSpots(r, radius, gap, plan.Paths))
                {
                    // With hidden above-cut parts, numbers whose height lies over the cut are
                    // dropped: riser 0.175 and relative cut 0.9 keep 5 (0.875) and drop 6 (1.05).
                    if (!cut && ps.AboveCut == "hidden" && cutRelative is { } n && number * r.RiserHeight > n + 1e-9) continue;
                    Vec2 at = ToView(spot);
                    mark.Polyline(ViewMark.Circle(at, radius, 20), true, "STAIR-NUMBERS",
                        Pens.Default.Overhead, textColor, null);
                    mark.Text(new PenText(at, number.ToString(CultureInfo.InvariantCulture), size, 0, "middle", "middle", false, style.Font), textColor);
                }
            }
            var foot = r.Foot;
            // "UP" sits 0.8 of a tread before the first step, against the way up.
            if (ps.Up)
                mark.Text(new PenText(ToView(foot.Start - foot.Up * (r.Tread * 0.8)), "UP",
                    dist, 0, "middle", "middle", true, style.Font), textColor);
            if (ps.Label)
            {
                // A null riser height prints as empty inside the interpolation; tread and width
                // fall back to empty strings.
                var lines = new[] { $"{r.Risers} × {ScheduleLayout.Mm(r.RiserHeight)}", ScheduleLayout.Mm(r.Tread) ?? "", ScheduleLayout.Mm(r.Width) ?? "" };
                var tags = new[] { "Risers", "Tread", "Width" };
                // The label sits half the width plus 0.25 to the side of the foot, pulled
                // back slightly against the way up.
                Vec2 at = ToView(foot.Start - foot.Across * (foot.Width / 2 + 0.25) - foot.Up * 0.2);
                // Lines stack downward by 1.5 text heights and end at the anchor point; only the
                // first line gets the flag set.
                for (int i = 0; i < lines.Length; i++)
                    mark.Text(new PenText(at + new Vec2(0, -dist * c.Mm * 1.5 * i), tags[i] + " " + lines[i],
                        dist, 0, "end", "middle", i == 0, style.Font), textColor);
            }
            // Each side yields its own mark under the railing id, and only outside site-plan
            // views.
            foreach (string side in cut ? [] : new[] { "left", "right" })
            {
                var rail = new ViewMark(StairBuilder.RailingId(stair.Id, side));
                (double width, string color, double[] dash) railOutline = pens.Of(stair, "projection", filter?.Color);
                (double width, string color, double[] dash) railAbove = pens.Of(stair, "overhead", filter?.Color);
                foreach (var run in StairBuilder.RailingLines(m, stair, side))
                    for (int i = 0; i + 1 < run.Count; i++)
                    {
                        var (a, za) = run[i]; var (b, zb) = run[i + 1];
                        if ((b - a).Length < 1e-6) continue;
                        var pieces = new List<(Vec2 From, Vec2 To, bool Above)>();
                        // A segment is split where it crosses the cut only when its endpoints lie
                        // on opposite sides. Example: za 0.5, zb 1.5, cut 1.2 gives f 0.7, so the
                        // lower 70% is below and the rest is above. Heights are compared with the
                        // absolute cut height.
                        if (cutHeight is { } ch && (za - ch) * (zb - ch) < 0)
                        {
                            double f = (ch - za) / (zb - za); var at = a + (b - a) * f;
                            pieces.Add((a, at, za > ch)); pieces.Add((at, b, zb > ch));
                        }
                        else pieces.Add((a, b, cutHeight is { } c2 && Math.Max(za, zb) > c2 + 1e-9));
                        foreach (var (from, to, above) in pieces)
                        {
                            // "hidden" drops above-cut pieces, "whole" draws them with the
                            // projection pen, and any other value uses the overhead pen and layer.
                            if (above && ps.AboveCut == "hidden") continue;
                            bool over = above && ps.AboveCut != "whole";
                            var (w, cl, d) = over ? railAbove : railOutline;
                            // Railing points go through c.Map with the stair's base level but
                            // without place.World.
                            rail.Line(c.Map(from, place.Z0), c.Map(to, place.Z0), over ? "STAIR-OVERHEAD" : "STAIR", w, cl, d);
                        }
                    }
                // A side with no drawable segments yields nothing.
                if (rail.Lines.Count > 0) yield return rail;
            }
            // A stair with nothing drawn, which happens in site plans with all text symbols off,
            // is not yielded.
            if (mark.Texts.Count > 0 || mark.Lines.Count > 0) yield return mark;
        }
    }

    /// <summary>The mark's radius and distance from the step's edge, in metres — fitted to the
    /// narrowest span (free width, or the least flight's width), never outgrowing either.</summary>
    public static (double Radius, double Gap) NumberSize(Resolved r, double wanted, double gap)
    {
        // The span is the smaller of the free width and the narrowest flight; with no flights it
        // is the free width.
        double span = r.Flights.Count > 0 ? System.Math.Min(r.Width, r.Flights.Min(r.WidthOf)) : r.Width;
        gap = System.Math.Min(gap, span / 10);                  // on a narrow flight the mark hugs the stringer
        // Example: span 0.9, gap 0.05, tread 0.28, wanted 0.15 gives min(0.15, 0.112, 0.19) =
        // 0.112. The 0.01 floor keeps the radius positive when the span is tiny.
        return (System.Math.Max(System.Math.Min(wanted, System.Math.Min(0.4 * r.Tread, (span / 2 - gap) / 2.1)), 0.01), gap);
    }

    /// <summary>Where a number's centre sits: beside its step by radius + gap, then pushed
    /// at least that far clear of each walking path.</summary>
    public static List<(Vec2 At, int Number)> NumberSpots(Resolved r, double radius, double gap,
        IReadOnlyList<Vec2[]> paths)
    {
        double off = radius + gap;
        bool onLeft = StairPlan.NumbersOnLeft(r);
        var spots = new List<(Vec2, int)>();
        foreach (var (spot, number) in StepCentres(r))
        {
            Vec2 at;
            // On an arc stair the centre is moved along its radius to the walk line plus the
            // offset.
            if (r.Arc is { } arc) { var u = (spot - arc.Centre).Normalized(); at = arc.Centre + u * (arc.Walk + off); }
            else if (FlightOf(r, spot) is { } fl)
            {
                // Non-split shapes put every number on one side chosen by NumbersOnLeft. Split
                // flights take the side facing away from the first flight's start. The first
                // flight itself, or any flight with no lateral offset, goes to the right (-Left).
                Vec2 side = r.Spec.Shape != "split" ? (onLeft ? fl.Left : fl.Left * -1)
                    : Vec2.Dot(fl.Start - r.Flights[0].Start, fl.Left) is var d && Math.Abs(d) > 1e-6
                        ? (d > 0 ? fl.Left : fl.Left * -1) : fl.Left * -1;
                at = spot + side * off;
            }
            else at = spot;
            // One pass over every path segment: if the spot is nearer than the offset, it is moved
            // to exactly that distance. The move goes along the line from the nearest point, or
            // along the segment's negated perpendicular when it lies on the segment.
            foreach (var path in paths)
                for (int i = 0; i + 1 < path.Length; i++)
                {
                    var a = path[i]; var d = path[i + 1] - a; if (d.Length < 1e-9) continue;
                    double f = Math.Clamp(Vec2.Dot(at - a, d) / Vec2.Dot(d, d), 0, 1);
                    var nearest = a + d * f; var v = at - nearest;
                    if (v.Length < off - 1e-9) at = nearest + (v.Length > 1e-9 ? v.Normalized() : d.Normalized().Perp * -1) * off;
                }
            spots.Add((at, number));
        }
        return spots;
    }

    /// <summary>
    /// Finds the flight whose centre line holds the point, from its start up to the middle of its
    /// last step. With 4 risers and a 0.28 tread that is 0.98 along, which matches the centres
    /// StepCentres places.
    /// </summary>
    static Flight? FlightOf(Resolved r, Vec2 at)
    {
        foreach (var f in r.Flights)
        {
            var d = at - f.Start;
            double along = Vec2.Dot(d, f.Dir), lat = Vec2.Dot(d, f.Left);
            if (Math.Abs(lat) < 1e-6 && along > -1e-9 && along <= (f.Risers - 0.5) * r.Tread + 1e-6) return f;
        }
        return null;
    }

    /// <summary>Each step's centre with its riser number; on an arc, one more for the top.</summary>
    public static List<(Vec2 At, int Number)> StepCentres(Resolved r)
    {
        // Rounds a level to a riser count, so 1.05 with a 0.175 riser gives 6.
        int N(double z) => (int)System.Math.Round(z / r.RiserHeight);   // level -> riser index
        var spots = new List<(Vec2, int)>();
        if (r.Arc is { } a)
        {
            for (int i = 0; i < a.Steps; i++)
                spots.Add((a.At((a.Angle(i) + a.Angle(i + 1)) / 2, a.Walk), i + 1));
            // The extra top number sits half a step past the last step's angle.
            spots.Add((a.At(a.Angle(a.Steps) + a.Step / 2, a.Walk), a.Steps + 1));   // the top
            return spots;
        }
        for (int f = 0; f < r.Flights.Count; f++)
        {
            var fl = r.Flights[f];
            // Example: with winders, a 5-riser flight that is not the last gets numbers only for 4
            // steps, and a flight starting at riser 6 numbers them 7 to 10.
            int last = r.Winders.Count > 0 && f < r.Flights.Count - 1 ? fl.Risers - 1 : fl.Risers;   // before winders the last riser is the winder's
            for (int i = 1; i <= last; i++)
                spots.Add((fl.Start + fl.Dir * ((i - 0.5) * r.Tread), N(fl.Z0) + i));
        }
        // Winder numbers come after all flights, so the list is not in riser order.
        foreach (var w in r.Winders)
            spots.Add((Centroid(w.Outline), N(w.Z)));
        return spots;
    }

    /// <summary>
    /// The plain average of the vertices, not the area centroid.
    /// </summary>
    static Vec2 Centroid(IReadOnlyList<Vec2> pts)
        => new(pts.Average(p => p.X), pts.Average(p => p.Y));

}

/// <summary>
/// Pens for a stair's plan lines: the filter's colour, the view's overrides, the line styles,
/// then the stairs category. The view's per-element line settings for the stairs are added to
/// the element table before the line styles are resolved.
/// </summary>
sealed class StairPens
{
    readonly LineStyles.Resolver styles;
    readonly CategoryGraphics category;
    readonly VisibilityGraphics vg;

    public StairPens(ViewContext c, VisibilityGraphics vg, IEnumerable<Entity> stairs)
    {
        this.vg = vg;
        var project = Spatial.Project(c.Model);
        var gs = GraphicsSets.Of(c.Model, c.View);
        // The elements table is a deep copy, so the per-stair additions below do not change the
        // view's graphics set.
        var elements = gs?["elements"]?.DeepClone() as System.Text.Json.Nodes.JsonObject;
        // A stair's visibility line settings are added only where the table has no entry for it
        // yet, creating the table if it was missing.
        foreach (Entity stair in stairs)
            if (vg.LinesOf(stair) is { } lines && elements?.ContainsKey(stair.Id) != true)
                (elements ??= new())[stair.Id] = lines;
        styles = LineStyles.For(project?.Attrs["objectStyles"] as System.Text.Json.Nodes.JsonObject,
            gs?["categories"] as System.Text.Json.Nodes.JsonObject, elements,
            LineStyles.ReadTable(project?.Attrs["penTable"]), c.Scale);
        category = CategoryGraphics.From(gs?["categories"]?["stairs"]);
    }

    public (double Width, string Color, double[] Dash) Of(Entity stair, string role, string? filterColor)
    {
        var ln = styles?.Invoke(role, stair.Class, stair.Id);
        // Colour precedence: filter, then view override, then the resolved line style, then the
        // stairs category.
        string? color = filterColor ?? vg.ColorOf(stair) ?? ln?.Color ?? category?.LineColor;
        // Overhead lines default to 0.7 of the seen pen, grey and a 2-1 dash. Projection lines
        // default to the category weight or the seen pen, black and solid. An empty dash from the
        // line style counts as none.
        return role == "overhead"
            ? (ln?.WidthMm ?? Pens.Default.Seen * 0.7, color ?? "#888888",
               ln?.Dash is { Length: > 0 } d1 ? d1 : new[] { 2.0, 1.0 })
            : (ln?.WidthMm ?? (Pens.WeightMm(category?.LineWeight) is { } cw ? Pens.SeenWeight(cw) : Pens.Default.Seen),
               color ?? "#000000", ln?.Dash is { Length: > 0 } d2 ? d2 : null);
    }
}
