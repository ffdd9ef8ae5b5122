/*
 * Measures and draws the dimension kinds other than aligned and linear, which are stored as
 * IfcAnnotation entities with predefined type DIMENSION and a dimKind attribute. Attrs checks a
 * command's arguments and turns them into the stored attribute set. Measure turns the stored
 * points and numbers, and any circle or arc the dimension holds, into one value. Marks runs
 * Measure for each such dimension on a view and builds its lines, ticks, extension lines and text
 * through Tick, Ext, LevelText, FormatSlope and CoordinateText. Drive writes a typed radius or
 * diameter back to the drafted shape. Points are stored as two-element JSON arrays, written
 * through J and read through P.
 */
namespace Zensaren.Drafting;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// The dimension kinds besides aligned and linear, stored as IfcAnnotation DIMENSION with their kind, and
/// measured and drawn here.
public static class DimensionKinds
{
    /// <summary>
    /// The eight kinds that IsKind and Attrs accept; Attrs also lists them in its error message.
    /// "coordinate" has no case in Measure, so its value is always 0, and only its drawn text
    /// carries figures.
    /// </summary>
    public static readonly string[] Kinds = ["angular", "radial", "diameter", "arc", "slope", "level", "ordinate", "coordinate"];

    /// <summary>
    /// A missing attribute reads as the default point instead of failing, so a kind whose optional
    /// points are absent measures and draws from that point.
    /// </summary>
    private static Vec2 P(JsonNode? n) => n is null ? default : Args.PointOf(n);

    /// <summary>
    /// Writes a point as a two-element array, the form that P reads back.
    /// </summary>
    private static JsonArray J(Vec2 p) => new JsonArray(p.X, p.Y);

    public static bool IsKind(Entity dim)
    {
        // True only for a dimKind listed in Kinds; a missing kind, aligned and linear are not
        // kinds here.
        var kind = dim.Str("dimKind");
        return kind is not null && Kinds.Contains(kind);
    }

    /// The value a kind reports — an angle in degrees, a length or an arc's run in the project unit, a
    /// slope as a ratio, a level's height, an ordinate's offset — and whether the dimension names a shape
    /// that is gone or is no longer a circle or an arc.
    public static (double Value, bool Driven) Measure(ViewContext c, IModelView m, Entity dim)
    {
        var kind = dim.Str("dimKind");
        // Round is null both when no shape id is stored and when the stored id no longer resolves
        // to a circle or arc. driven separates the two cases by also requiring a stored shape id.
        var round = Round(m, dim);
        var driven = dim.Str("shape") is not null && round is null;
        // a, b and the corner c are read for every kind, even where a kind uses only some of them;
        // absent ones become the default point.
        var a = P(dim.Attrs["a"]);
        var b = P(dim.Attrs["b"]);
        var corner = P(dim.Attrs["c"]);
        switch (kind)
        {
            case "angular":
            {
                var u = a - corner;
                var v = b - corner;
                // A ray of zero length has no direction, so the angle is reported as 0.
                if (u.Length < 1e-9 || v.Length < 1e-9) return (0, driven);
                // Atan2 of cross and dot gives the signed turn from u to v, and its absolute value
                // is the smaller angle, from 0 to 180. Example: u = (1, 0) and v = (0, 1) give
                // cross 1 and dot 0, so 90 degrees.
                var deg = Math.Abs(Math.Atan2(Vec2.Cross(u, v), Vec2.Dot(u, v))) * 180 / Math.PI;
                // Example continued: with the text at (-1, -1) from the corner, Between fails
                // because cross(u, probe) is -1, so the value becomes 270. With no text point, or
                // a text point on the corner, the smaller angle stands.
                var probe = P(dim.Attrs["at"]) - corner;
                // The two rays make two angles; the point the text sits at says which one is meant.
                if (probe.Length > 1e-9 && !Between(u, v, probe)) deg = 360 - deg;
                return (deg, driven);
            }
            case "radial":
                // Without a held shape, the radius is the distance from the corner, taken as the
                // centre, to a.
                return ((round?.R ?? (a - corner).Length), driven);
            case "diameter":
                return (2 * (round?.R ?? (a - corner).Length), driven);
            case "arc":
                // Only an arc shape gives a run. A held circle has Arc null and falls through to
                // the stored r and sweep. The run is radius times sweep, so r 2 and a sweep of π/2
                // give π, about 3.14.
                if (round?.Arc is { } arc) return (arc.R * arc.Sweep, driven);
                // A dimension held on no drafted arc keeps the values it has.
                return (dim.Num("r", 0) * Math.Abs(dim.Num("sweep", 0)), driven);
            case "slope":
            {
                var rise = b - a;
                // The slope is rise over run, without sign. A vertical line has no run and reports
                // infinity, which FormatSlope writes as ∞. Example: a = (0, 0) and b = (4, 1) give
                // 0.25.
                return (Math.Abs(rise.X) < 1e-12 ? double.PositiveInfinity : Math.Abs(rise.Y / rise.X), driven);
            }
            case "level":
                {
                    // An explicit z, as stored by Attrs, comes before every other source of the
                    // level.
                    if (dim.NumOrNull("z") is { } z) return (z, driven);
                    // A level on a plan reads the storey's elevation.
                    if (c is not null && c.Kind == "plan")
                        return (m.Get(c.View.Str("storeyId") ?? "")?.Num("elevation", 0) ?? 0, driven);
                    // On a view that is not a plan, the level is the point's own height on the
                    // view.
                    return (a.Y, driven);
                }
            case "ordinate":
            {
                // With no stored origin, the origin is the default point; Attrs stores (0, 0) in
                // that case.
                var o = P(dim.Attrs["o"]);
                // Any axis other than "y" measures along x. The offset keeps its sign, so a at x 3
                // with its origin at x 5 gives -2.
                return (dim.Str("axis") == "y" ? a.Y - o.Y : a.X - o.X, driven);
            }
            default:
                // coordinate and any unknown kind report 0.
                return (0, driven);
        }
    }

    /// Whether a direction lies between two others, measured the way the angle is: turning u onto v the short
    /// way round, and again when there is a reflex gap.
    private static bool Between(Vec2 u, Vec2 v, Vec2 w)
    {
        // When v lies counter-clockwise of u within half a turn, w is between them when it is
        // counter-clockwise of u and clockwise of v. The next line mirrors this for the clockwise
        // case. A direction on either ray counts as between.
        if (Vec2.Cross(u, v) >= 0) return Vec2.Cross(u, w) >= 0 && Vec2.Cross(w, v) >= 0;
        return Vec2.Cross(u, w) <= 0 && Vec2.Cross(w, v) <= 0;
    }

    /// How a level is written: an imperial unit's own reading, or the project's decimals and trailing zeros,
    /// which the dimension may overrule with its own.
    public static string LevelText(StyleBook book, Entity dim, double value, string unit)
    {
        // Imperial units use their own formatting and ignore the dimension's decimals and zeros
        // settings.
        if (Standards.IsImperial(unit)) return Standards.FormatLevel(value, unit);
        // A stored decimal count is rounded to an integer, so 2.6 gives 3; without one, the style
        // book's count applies.
        var decimals = dim.NumOrNull("levelDecimals") is { } d ? (int)Math.Round(d) : book.LevelDecimals;
        // Only "keep" and "suppress" overrule the project; any other stored value, or none,
        // follows the book.
        var zeros = dim.Str("levelZeros") switch
        {
            "keep" => false,
            "suppress" => true,
            _ => Standards.SuppressesLevelZeros(book),
        };
        return Standards.FormatLevel(value, decimals, zeros, false);
    }

    public static string FormatSlope(double ratio, string format)
    {
        // Infinity comes from a vertical slope in Measure.
        if (double.IsInfinity(ratio)) return "∞";
        // auto picks percent below 0.15 and degrees from 0.15 up. An unknown format falls to the
        // percent branch below. Examples: 0.1 gives "10.0 %", 1 as deg gives "45.0°", and 0.25 as
        // ratio gives "1:4".
        var f = format == "auto" ? ratio < 0.15 ? "%" : "deg" : format;
        return f switch
        {
            "deg" => $"{Math.Atan(ratio) * 180 / Math.PI:0.0}°",
            "ratio" => ratio < 1e-9 ? "0" : $"1:{1 / ratio:0.#}",
            _ => $"{ratio * 100:0.0} %",
        };
    }

    /// The marks of every kind dimension on the view, drawn with the dimension style's lines, ticks and text.
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Only dimensions placed on this view, and of a kind listed in Kinds, are drawn here.
        foreach (var dim in c.Model.OfClass("IfcAnnotation").Where(x => x.PredefinedType == "DIMENSION"
            && x.Str("viewId") == c.View.Id && IsKind(x)))
        {
            var style = Standards.ResolveDim(c.Book, Dimensions.ParamsOf(dim));
            var text = Standards.ResolveText(c.Book, Dimensions.ParamsOf(dim));
            // Measure runs first so that the driven flag can colour the whole mark.
            var (value, driven) = Measure(c, c.Model, dim);
            // A driven dimension, one whose shape is gone or no longer round, is drawn in one
            // fixed colour. That colour overrides the style's text, line and extension colours.
            var color = driven ? "#c0392b" : style.Color ?? "#000000";
            // Sizes given in the style, or fixed in this method, are multiplied by mm.
            var mm = c.Mm;
            var w = style.DimLineWeightOr(Pens.Default.Overhead);
            var lineColor = driven ? color : style.DimLineColor ?? color;
            var extColor = driven ? color : style.ExtColor ?? color;
            var extWeight = style.ExtWeightOr(Pens.Default.Overhead);
            var dash = Standards.DashOf(c.Book, style.DimLineType);
            var extDash = Standards.DashOf(c.Book, style.ExtLineType);
            var mk = new ViewMark(dim.Id);
            var corner = P(dim.Attrs["c"]);
            var a = P(dim.Attrs["a"]);
            var b = P(dim.Attrs["b"]);
            var at = P(dim.Attrs["at"]);
            // Text typed on the dimension replaces the computed figure, unless that typed text is
            // empty.
            void TextAt(Vec2 at, string s, double angleDeg = 0, string anchor = "middle", string baseline = "bottom") =>
                mk.Text(new PenText(at, dim.Str("text") is { } typed && typed.Length > 0 ? typed : s, text.Height,
                    -Standards.ReadableDeg(-angleDeg), anchor, baseline, text.Bold, text.Font, text.Italic), color);
            // These local wrappers bind the style, scale, weight and colour that every end and
            // extension line of this mark shares.
            void Tick(Vec2 tip, Vec2 dir) => DimensionKinds.Tick(mk, style, mm, w, lineColor, tip, dir);
            Vec2 Ext(Vec2 centre, Vec2 ray, double reach, Vec2 gapStart, double from) => DimensionKinds.Ext(style, mm, centre, ray, reach, gapStart, from);
            switch (dim.Str("dimKind"))
            {
                case "angular":
                    {
                        var toAt = at - corner;
                        // The arc's radius is the text point's distance from the corner, and never
                        // less than 4 mm.
                        var radius = Math.Max(toAt.Length, 4 * mm);
                        var fromA = (a - corner).Normalized();
                        var fromB = (b - corner).Normalized();
                        var startAngle = Math.Atan2(fromA.Y, fromA.X);
                        var endAngle = Math.Atan2(fromB.Y, fromB.X);
                        var sweep = value * Math.PI / 180;
                        // The arc starts at the first ray when turning counter-clockwise from it covers the
                        // measured angle, at the second ray otherwise.
                        var span = ((endAngle - startAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                        // Example: rays at 0 and 90 degrees. A measured 90 matches the
                        // counter-clockwise span, so the arc starts on the first ray. A measured
                        // 270 does not, so the arc starts on the second ray and sweeps round
                        // through 180 to the first.
                        var start = Math.Abs(span - sweep) < 1e-6 ? startAngle : endAngle;
                        // One segment per 5 degrees, with at least 8: 90 degrees gives 18 segments
                        // and 19 points.
                        var n = Math.Max(8, (int)Math.Ceiling(sweep / (Math.PI / 36)));
                        var pts = Enumerable.Range(0, n + 1).Select(i => corner
                            + new Vec2(Math.Cos(start + sweep * i / n), Math.Sin(start + sweep * i / n)) * radius).ToList();
                        mk.Polyline(pts, false, "DIMENSION", w, lineColor, dash);
                        foreach (var (t, dir, ray) in new[] { (0, fromA, a), (1, fromB, b) })
                        {
                            // An extension line is needed only when the picked point on a ray lies
                            // inside the arc. t says which end the style may suppress.
                            if ((ray - corner).Length >= radius || style.SuppressesExtension(t)) continue;
                            // The line starts a gap beyond the picked point, or at a fixed length
                            // back from the arc, and runs past the arc by the style's overshoot.
                            mk.Line(Ext(corner, dir, radius, ray + dir * (style.ExtGap * mm), (ray - corner).Length),
                                   corner + dir * (radius + style.ExtOver * mm), "DIMENSION", extWeight, extColor, extDash);
                        }
                        // Each tick points outward along the arc, from the neighbouring point
                        // toward the end point.
                        Tick(pts[0], (pts[0] - pts[1]).Normalized());
                        Tick(pts[^1], (pts[^1] - pts[^2]).Normalized());
                        var mid = start + sweep / 2;
                        // The text sits beyond the arc at its middle angle, turned 90 degrees from
                        // the radius so that it lies along the arc.
                        TextAt(corner + new Vec2(Math.Cos(mid), Math.Sin(mid)) * (radius + style.TextGap * mm),
                               $"{value:0.#}°", mid * 180 / Math.PI - 90);
                        mk.Snaps.AddRange([corner, pts[0], pts[^1]]);
                        break;
                    }
                case "radial":
                case "diameter":
                    {
                        // The centre is the held shape's centre, or the stored corner when no
                        // shape is held.
                        var round = Round(c.Model, dim);
                        var centre = round?.C ?? corner;
                        var radius = round?.R ?? (a - centre).Length;
                        // The leader points from the centre toward the text point; if that
                        // coincides with the centre it points toward a, and if a does too, along
                        // +x.
                        var dir = (at - centre) is { Length: > 1e-9 } d ? d.Normalized() : (a - centre).Normalized();
                        if (dir.Length < 1e-9) dir = new Vec2(1, 0);
                        var tip = centre + dir * radius;
                        var diameter = dim.Str("dimKind") == "diameter";
                        // A diameter's line crosses the whole circle, while a radius line starts
                        // at the centre.
                        var tail = diameter ? centre - dir * radius : centre;
                        // The line runs on to the text point when that point lies outside the
                        // circle; otherwise it stops at the rim.
                        var end = (at - centre).Length > radius ? at : tip;
                        mk.Line(tail, end, "DIMENSION", w, lineColor, dash);
                        Tick(tip, dir);
                        // The second arrow, on the far side of the rim, points the opposite way.
                        if (diameter) Tick(centre - dir * radius, -dir);
                        // The text continues past the line's end in the same direction. It is
                        // anchored at its start when the leader points right and at its end when
                        // it points left, so it grows away from the centre.
                        TextAt(end + dir * (style.TextGap * mm),
                               (diameter ? "Ø" : "R") + Standards.FormatDimension(value, style.Unit, style.Precision, style.SuppressesZeros),
                               Math.Atan2(dir.Y, dir.X) * 180 / Math.PI, dir.X >= 0 ? "start" : "end", "middle");
                        mk.Snaps.AddRange([centre, tip]);
                        break;
                    }
                case "arc":
                    {
                        // A held circle gives no arc, so the stored r, start and sweep are used,
                        // as they are in Measure.
                        var round = Round(c.Model, dim);
                        var arc = round?.Arc;
                        var centre = arc?.C ?? corner;
                        var radius = arc?.R ?? dim.Num("r", 0);
                        var a0 = arc?.Start ?? dim.Num("start", 0);
                        var sweep = arc?.Sweep ?? dim.Num("sweep", 0);
                        // Without a radius or a sweep there is nothing to draw, so the mark has no
                        // lines and is not yielded.
                        if (radius < 1e-9 || Math.Abs(sweep) < 1e-9) break;
                        // The dimension arc is drawn at the text point's distance, but at least 4
                        // mm outside the measured arc.
                        var off = Math.Max((at - centre).Length, radius + 4 * mm);
                        var n = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
                        var pts = Enumerable.Range(0, n + 1).Select(i => centre
                            + new Vec2(Math.Cos(a0 + sweep * i / n), Math.Sin(a0 + sweep * i / n)) * off).ToList();
                        mk.Polyline(pts, false, "DIMENSION", w, lineColor, dash);
                        // Extension lines run radially at both ends, from a gap outside the
                        // measured arc to just past the dimension arc.
                        foreach (var (t, ang) in new[] { (0, a0), (1, a0 + sweep) })
                        {
                            if (style.SuppressesExtension(t)) continue;
                            var u = new Vec2(Math.Cos(ang), Math.Sin(ang));
                            mk.Line(Ext(centre, u, off, centre + u * (radius + style.ExtGap * mm), radius),
                                   centre + u * (off + style.ExtOver * mm), "DIMENSION", extWeight, extColor, extDash);
                        }
                        Tick(pts[0], (pts[0] - pts[1]).Normalized());
                        Tick(pts[^1], (pts[^1] - pts[^2]).Normalized());
                        var mid = a0 + sweep / 2;
                        // The arc-length sign is placed before the formatted run.
                        TextAt(centre + new Vec2(Math.Cos(mid), Math.Sin(mid)) * (off + style.TextGap * mm),
                               "⌒" + Standards.FormatDimension(value, style.Unit, style.Precision, style.SuppressesZeros),
                               mid * 180 / Math.PI - 90);
                        break;
                    }
                case "slope":
                    {
                        var rise = b - a;
                        // Coincident points give no direction, so the mark is not yielded.
                        if (rise.Length < 1e-9) break;
                        var along = rise.Normalized();
                        // The arrow points toward negative y. A level line keeps the direction
                        // from a to b.
                        var downhill = along.Y <= 0 ? along : -along;
                        var middle = (a + b) * 0.5;
                        var offset = along.Perp;
                        // The perpendicular is turned to point up, so the arrow sits above the
                        // line.
                        if (offset.Y < 0) offset = -offset;
                        var textAt = offset * (style.TextGap * mm * 2);
                        // The arrow is half the line's length, at most 18 mm, centred on the
                        // midpoint and lifted by two text gaps. For example, a 100 mm line gives
                        // an 18 mm arrow.
                        var h = Math.Min(rise.Length * 0.5, 18 * mm);
                        var ta = middle - downhill * (h / 2) + textAt;
                        var tb = middle + downhill * (h / 2) + textAt;
                        mk.Line(ta, tb, "DIMENSION", w, lineColor);
                        // Only the downhill end gets an arrowhead.
                        Tick(tb, downhill);
                        // The figure sits one more text gap above the arrow and runs along the
                        // line. It uses the stored format, or auto when none is stored.
                        TextAt(middle + textAt + offset * (style.TextGap * mm),
                               FormatSlope(value, dim.Str("format") ?? "auto"),
                               Math.Atan2(along.Y, along.X) * 180 / Math.PI);
                        mk.Snaps.AddRange([a, b]);
                        break;
                    }
                case "level":
                    {
                        // The level symbol is a triangle with its apex on the point, 2.5 mm tall
                        // and 3 mm wide across its top.
                        var mark = 2.5 * mm;
                        // The side of a on which the text point lies decides which way the shelf
                        // and text run.
                        var side = at.X >= a.X ? 1 : -1;
                        mk.Polyline([a, a + new Vec2(-mark * 0.6, mark), a + new Vec2(mark * 0.6, mark)], true,
                            "DIMENSION", w, lineColor);
                        // The shelf runs along the triangle's top out to the text point's x, and
                        // is at least 12 mm long.
                        var shelfEnd = a + new Vec2(side * Math.Max(Math.Abs(at.X - a.X), 12 * mm), mark);
                        mk.Line(a + new Vec2(side * mark * 0.6, mark), shelfEnd, "DIMENSION", w, lineColor);
                        // The text sits one text gap above the shelf and starts just past the
                        // triangle.
                        TextAt(a + new Vec2(side * mark, mark + style.TextGap * mm),
                               LevelText(c.Book, dim, value, style.Unit), 0,
                               side > 0 ? "start" : "end", "bottom");
                        mk.Snaps.Add(a);
                        break;
                    }
                case "coordinate":
                    {
                        // A spot coordinate's two figures, read off the point: a circle and a cross mark it, and
                        // a leader carries the two readings on a shelf.
                        var mark = 1.2 * mm;
                        // A 16-segment circle surrounds the point, and two lines cross it, each
                        // reaching 1.6 times the circle's radius to either side.
                        mk.Polyline(ViewMark.Circle(a, mark, 16), true, "DIMENSION", w, lineColor);
                        mk.Line(a - new Vec2(mark * 1.6, 0), a + new Vec2(mark * 1.6, 0), "DIMENSION", w, lineColor)
                          .Line(a - new Vec2(0, mark * 1.6), a + new Vec2(0, mark * 1.6), "DIMENSION", w, lineColor);
                        // The figures are read from the point in the stored system; Attrs always
                        // stores one.
                        var (x, z) = CoordinateText(c.Model, a, dim.Str("system"));
                        var side = at.X >= a.X ? 1 : -1;
                        // The shelf length is estimated from the longer figure's character count
                        // at 0.62 of the text height per character. For example, 10 characters at
                        // a height of 2.5 give about 15.5 mm.
                        var across = Math.Max(x.Length, z.Length) * text.Height * 0.62 * mm;
                        // The leader starts at the circle's edge and is left out when the text
                        // point lies within the circle.
                        if ((at - a).Length > mark) mk.Line(a + (at - a).Normalized() * mark, at, "DIMENSION", w, lineColor);
                        var shelf = at + new Vec2(side * across, 0);
                        mk.Line(at, shelf, "DIMENSION", w, lineColor);
                        var shelfAnchor = side > 0 ? "start" : "end";
                        var shelfAt = at + new Vec2(side * style.TextGap * mm, 0);
                        // The first figure sits above the shelf. The second sits below it, lowered
                        // by one more text height.
                        mk.Text(new PenText(shelfAt + new Vec2(0, style.TextGap * mm), x, text.Height, 0, shelfAnchor,
                            "bottom", text.Bold, text.Font, text.Italic), color);
                        mk.Text(new PenText(shelfAt - new Vec2(0, style.TextGap * mm + text.Height * mm), z, text.Height, 0,
                            shelfAnchor, "bottom", text.Bold, text.Font, text.Italic), color);
                        mk.Snaps.Add(a);
                        break;
                    }
                case "ordinate":
                    // The leader runs straight from the point to the text point.
                    mk.Line(a, at, "DIMENSION", w, lineColor);
                    // The text follows the leader's direction, or points up when the two points
                    // coincide.
                    var axis = (at - a).Length > 1e-9 ? (at - a).Normalized() : new Vec2(0, 1);
                    TextAt(at + axis * (style.TextGap * mm),
                        Standards.FormatDimension(value, style.Unit, style.Precision, style.SuppressesZeros), Math.Atan2(axis.Y, axis.X) * 180 / Math.PI,
                        axis.X >= 0 ? "start" : "end", "middle");
                    mk.Snaps.Add(a);
                    break;
            }
            // A mark without lines, from a kind that broke off before drawing, is left out.
            if (mk.Lines.Count > 0) yield return mk;
        }
    }

    /// The end of a dimension line at tip, pointing along dir: a tick, a dot or an arrow, as the style's arrow says.
    internal static void Tick(ViewMark mk, DimStyle style, double mm, double w, string lineColor, Vec2 tip, Vec2 dir)
    {
        var size = style.ArrowSize * mm;
        var n = dir.Perp;
        switch (style.Arrow)
        {
            case "tick":
                // A tick is an oblique stroke through the tip, along dir plus its perpendicular,
                // as long as the arrow size. It uses the seen pen, not the dimension line weight.
                var t = (dir + n).Normalized() * (size / 2);
                mk.Line(tip - t, tip + t, "DIMENSION", Pens.Default.Seen, lineColor);
                break;
            case "dot":
                // A dot is a closed circle of 12 segments whose radius is a quarter of the arrow
                // size.
                mk.Polyline(ViewMark.Circle(tip, size / 4, 12), true, "DIMENSION", Pens.Default.Seen, lineColor);
                break;
            case "none":
                break;
            default:
                // Any other arrow name draws an open arrowhead: two strokes back from the tip,
                // each set 0.3 of the arrow size to the side.
                mk.Line(tip, tip - dir * size + n * (size * 0.3), "DIMENSION", w, lineColor)
                  .Line(tip, tip - dir * size - n * (size * 0.3), "DIMENSION", w, lineColor);
                break;
        }
    }

    /// Where an extension line starts: its fixed length back from the dimension line, reach along ray from
    /// centre, where the style sets one; else gapStart.
    internal static Vec2 Ext(DimStyle style, double mm, Vec2 centre, Vec2 ray, double reach, Vec2 gapStart, double from)
    {
        var fixedLen = style.ExtFixed;
        // The fixed length applies only when the start it gives stays beyond the measured point
        // plus the gap. Example, in mm: reach 20, fixed 5, from 10 and gap 1 give a start at 15,
        // since 15 > 11. A fixed length of 12 would give 8, so gapStart is used instead.
        return fixedLen is > 0 && reach - fixedLen.Value * mm > from + style.ExtGap * mm
            ? centre + ray * (reach - fixedLen.Value * mm)
            : gapStart;
    }

    /// A coordinate's two figures off a point: its easting and northing where the site has a place on the map,
    /// its two components on the plan's own axes for the internal system, or its two offsets from the
    /// project's base point otherwise; each prefixed with the letter of the axes it is read on.
    public static (string X, string Z) CoordinateText(IModelView m, Vec2 p, string? system)
    {
        // Three decimals in the invariant culture, so the fraction is always separated by a point.
        static string F(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);
        switch (system)
        {
            // "map" without a survey point falls to the default case and reads from the base
            // point.
            case "map" when Location.Survey(m) is not null:
            {
                var (east, north) = GeoRef.ToMap(m, p);
                return ("E " + F(east), "N " + F(north));
            }
            case "internal":
                return ("X " + F(p.X), "Y " + F(p.Y));
            default:
            {
                // The offsets are taken from the base point's position and labelled X and Y, as
                // for the internal system.
                var rel = p - Location.Base(m).At;
                return ("X " + F(rel.X), "Y " + F(rel.Y));
            }
        }
    }

    /// A new kind dimension's attributes, validated and normalized. aligned and linear are the plain
    /// dimension and get none; a kind picks its own parameters.
    public static JsonObject? Attrs(ICommandContext ctx, string viewId, JsonObject a)
    {
        var kind = (string?)a["dimKind"];
        // A missing kind, linear and aligned all return null, which leaves them to the plain
        // dimension.
        if (kind is null or "linear" or "aligned") return null;
        if (!Kinds.Contains(kind))
            throw new CommandException($"„{kind}” is not a kind of dimension (aligned, linear, {string.Join(", ", Kinds)}).");
        // at is always stored; when it is absent, it becomes the default point.
        var j = new JsonObject { ["viewId"] = viewId, ["dimKind"] = kind, ["at"] = J(P(a["at"])) };
        // Points are copied only when given as arrays, and are normalised through P and J.
        foreach (var k in new[] { "c", "a", "b", "o" })
            if (a[k] is JsonArray) j[k] = J(P(a[k]));
        if ((string?)a["dimStyle"] is { } style) j["dimStyle"] = style;
        switch (kind)
        {
            case "angular":
                if (a["c"] is null || a["a"] is null || a["b"] is null) throw new CommandException("An angle needs its vertex and a point on each side.");
                break;
            case "radial":
            case "diameter":
            case "arc":
                // When a shape is given, it must exist and be round: an arc for arc length, or a
                // circle or arc for radius and diameter.
                if ((string?)a["shape"] is { } id)
                {
                    var e = Drafts.Require(ctx.Model, id);
                    if (kind == "arc" ? Drafts.ShapeOf(e) is not Arc
                        : Drafts.ShapeOf(e) is not (Circle or Arc))
                        throw new CommandException(kind == "arc" ? "An arc length is measured on an arc." : "A radius is measured on a circle or an arc.");
                    // The id stored is the one on the entity that Drafts.Require returned.
                    j["shape"] = e.Id;
                }
                else if (kind == "arc")
                {
                    // An arc given by its own radius and angles: the dimension holds no shape.
                    if (Json.Number(a["r"]) is not { } r || Json.Number(a["sweep"]) is not { } sweep)
                        throw new CommandException("An arc length needs an arc.");
                    // A stored arc needs r and sweep, while its start defaults to 0.
                    j["r"] = r;
                    j["start"] = Json.Number(a["start"]) ?? 0;
                    j["sweep"] = sweep;
                }
                else if (a["c"] is null || a["a"] is null)
                    throw new CommandException("A radius needs a centre and a point on the circle, or the circle.");
                break;
            case "slope":
                if (a["a"] is null || a["b"] is null) throw new CommandException("A slope needs two points on its line.");
                if ((string?)a["format"] is { } f)
                {
                    // Only the four listed formats are accepted; when none is stored, auto is used
                    // at drawing time.
                    if (!SlopeFormats.Contains(f)) throw new CommandException("A slope is written as " + string.Join(", ", SlopeFormats) + ".");
                    j["format"] = f;
                }
                break;
            case "level":
                if (a["a"] is null) throw new CommandException("A level needs its point.");
                // A z given here fixes the level. Without it, Measure reads the storey's elevation
                // or the point.
                if (Json.Number(a["z"]) is { } z) j["z"] = z;
                // Decimals pass through LevelDecimalsOf, and a null result is rejected with the 0
                // to 4 message.
                if (a["decimals"] is { } dec)
                    j["levelDecimals"] = Standards.LevelDecimalsOf(dec)
                        ?? throw new CommandException("A level is written with 0 to 4 decimals.");
                // "project" stores nothing, so LevelText follows the book; only keep and suppress
                // are stored.
                if ((string?)a["zeros"] is { } zeros and not "project")
                    j["levelZeros"] = zeros is "keep" or "suppress"
                        ? zeros
                        : throw new CommandException("A level's trailing zeros are kept, suppressed or as the project's.");
                break;
            case "ordinate":
                if (a["a"] is null) throw new CommandException("An ordinate needs its point.");
                // A missing origin is stored as (0, 0).
                if (a["o"] is null) j["o"] = J(new Vec2(0, 0));
                // Any axis other than "y" becomes "x".
                j["axis"] = (string?)a["axis"] == "y" ? "y" : "x";
                break;
            case "coordinate":
            {
                // A spot coordinate reads the map where the project has a survey point, the project's base
                // point otherwise, unless a system is given.
                if (a["a"] is null) throw new CommandException("A spot coordinate needs its point.");
                var v = Views.Find(ctx.Model, viewId);
                // The view must exist and must be a plan or have no kind.
                if (v is null || (v.Str("kind") is not ("plan" or null)))
                    throw new CommandException("A spot coordinate is written on a plan: a section or elevation has no place on the map.");
                // The default system is map when a survey point exists, and project otherwise.
                var system = (string?)a["system"]
                             ?? (Location.Survey(ctx.Model) is not null ? "map" : "project");
                if (!CoordinateSystems.Contains(system)) throw new CommandException("A spot coordinate reads the map (map), the project base point (project) or the plan's origin (internal).");
                // An explicitly requested map system is refused when there is no survey point.
                if (system == "map" && Location.Survey(ctx.Model) is null)
                    throw new CommandException("The project has no survey point: Manage → Location ties it to the map first.");
                j["system"] = system;
                break;
            }
        }
        return j;
    }

    /// <summary>
    /// The systems accepted for a spot coordinate. CoordinateText treats project like any unknown
    /// system and reads from the base point.
    /// </summary>
    public static readonly string[] CoordinateSystems = ["map", "project", "internal"];
    /// <summary>
    /// The slope formats Attrs accepts, each of which FormatSlope handles by name.
    /// </summary>
    public static readonly string[] SlopeFormats = ["auto", "%", "deg", "ratio"];

    /// A typed figure written back to a radius or diameter dimension: the circle or arc its shape holds takes
    /// the new radius. The other kinds measure what they are placed on, so there is no value to write back.
    public static void Drive(ICommandContext ctx, Entity dim, double value)
    {
        var kind = dim.Str("dimKind");
        if (kind is not ("radial" or "diameter"))
            throw new CommandException("Only a radius or a diameter held on a drafted circle drives it.");
        var shape = dim.Str("shape");
        if (shape is null || ctx.Model.Get(shape) is not { } entity)
            throw new CommandException("The dimension holds on no drafted circle: there is nothing to change.");
        // A diameter is halved to a radius, so a typed 50 becomes 25.
        var r = kind == "diameter" ? value / 2 : value;
        // A zero or negative result is refused.
        if (r <= 0) throw new CommandException("A radius is above zero.");
        // Only the radius changes; the record copy keeps the centre and, for an arc, its angles.
        var changed = Drafts.ShapeOf(entity) switch
        {
            Circle c => (Shape)(c with { R = r }),
            Arc a => a with { R = r },
            _ => throw new CommandException("The dimension holds on no drafted circle."),
        };
        // The new shape is written through Drafts.Set onto the entity fetched again with ghost:
        // true.
        Drafts.Set(ctx, Drafts.Require(ctx.Model, shape, ghost: true), changed);
    }

    /// The centre and radius of the drafted circle or arc a dimension holds, with the arc itself when it is
    /// one; null when the dimension holds no shape or the shape is neither.
    private static (Vec2 C, double R, Arc? Arc)? Round(IModelView m, Entity dim)
    {
        // Without a stored shape id there is no round shape.
        if (dim.Str("shape") is not { } id) return null;
        // A missing entity is replaced by an empty one so that ShapeOf still gets an entity. The
        // result is null unless ShapeOf finds a circle or arc in it.
        var entity = m.Get(id) ?? new Entity("", "", "", new JsonObject(), null);
        return Drafts.ShapeOf(entity) switch
        {
            Circle c => (c.C, c.R, null),
            Arc a => (a.C, a.R, a),
            _ => null,
        };
    }
}
