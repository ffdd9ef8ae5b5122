using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>The plain (linear and aligned) dimensions: a chain of measured points (<c>points</c>, each
/// maybe held on an element in <c>refs</c>), its line through <c>at</c>, along <c>dir</c> for a linear one
/// or along its ends for an aligned one, with each gap's text moved by its <c>offsets</c>.</summary>
public static class Dimensions
{
    static JsonArray J(Vec2 p) => new(p.X, p.Y);

    /// <summary>A copy of the annotation's attrs, as the style resolvers read them; drawing may write into it.</summary>
    public static JsonObject ParamsOf(Entity e) => e.CloneAttrs();

    public static bool IsLinear(Entity e) => e.Str("dimKind") is null or "linear" or "aligned";

    public static IReadOnlyList<Station> Stations(Entity e)
    {
        var refs = e.Attrs["refs"] as JsonArray;
        return [.. (e.Attrs["points"] as JsonArray ?? []).Select((p, i) => new Station(Args.PointOf(p),
            refs is not null && i < refs.Count && (string?)refs[i] is { } id ? new StationRef(id) : null))];
    }

    /// <summary>Writes the points and the elements they are held on; the offsets too when given.</summary>
    public static void Write(JsonObject attrs, List<(Vec2, StationRef?)> stations, List<Vec2?>? offsets)
    {
        attrs["points"] = new JsonArray([.. stations.Select(s => J(s.Item1))]);
        attrs["refs"] = new JsonArray([.. stations.Select(s => s.Item2?.Element)]);
        if (offsets is not null) WriteOffsets(attrs, offsets);
    }

    /// <summary>Each of the <paramref name="n"/> gaps' text offset, null where it sits in its place.</summary>
    public static IEnumerable<Vec2?> OffsetsOf(JsonObject attrs, int n) =>
        Enumerable.Range(0, Math.Max(0, n)).Select(i => attrs["offsets"] is JsonArray o && i < o.Count ? Args.TryPoint(o[i]) : null);

    public static void WriteOffsets(JsonObject attrs, List<Vec2?> offsets) =>
        attrs["offsets"] = new JsonArray([.. offsets.Select(o => o is { } v ? J(v) : null)]);

    /// <summary>The unit direction the dimension measures along: its own <c>dir</c>, else from a to b.</summary>
    public static Vec2? Along(JsonObject attrs, Vec2 a, Vec2 b)
    {
        var d = attrs["dir"] is JsonArray ? Args.PointOf(attrs["dir"]) : b - a;
        return d.Length < 1e-9 ? null : d.Normalized();
    }

    /// <summary>An element's start and its unit direction to its end.</summary>
    public static (Vec2, Vec2)? Frame(Entity e)
    {
        if (e.Attrs["start"] is not JsonArray || e.Attrs["end"] is not JsonArray) return null;
        Vec2 a = Args.PointOf(e.Attrs["start"]), b = Args.PointOf(e.Attrs["end"]);
        return (b - a).Length < 1e-9 ? null : (a, (b - a).Normalized());
    }

    /// <summary>Each plain dimension of the view: extension lines from its points to its line (as the style
    /// leaves them off or fixes their length), the style's tick, arrow or dot at each point, and each gap's
    /// length written above it.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var dim in c.Model.OfClass("IfcAnnotation").Where(x => x.PredefinedType == "DIMENSION" && x.Str("viewId") == c.View.Id && IsLinear(x)))
        {
            var st = Stations(dim);
            if (st.Count < 2 || Along(dim.Attrs, st[0].Point, st[^1].Point) is not { } u) continue;
            var p = ParamsOf(dim);
            var style = Standards.ResolveDim(c.Book, p);
            var text = Standards.ResolveText(c.Book, p);
            var color = style.Color ?? "#000000";
            var (lineColor, extColor) = (style.DimLineColor ?? color, style.ExtColor ?? color);
            var (dash, extDash) = (Standards.DashOf(c.Book, style.DimLineType), Standards.DashOf(c.Book, style.ExtLineType));
            var at = dim.Attrs["at"] is JsonArray ? Args.PointOf(dim.Attrs["at"]) : st[0].Point;
            var n = u.Perp;
            var sorted = st.Select(s => s.Point).OrderBy(q => Vec2.Dot(q, u)).ToList();
            var line = sorted.Select(q => q + n * Vec2.Dot(at - q, n)).ToList();
            var mk = new ViewMark(dim.Id);
            foreach (var (s, i) in st.Select((s, i) => (s, i)))
            {
                var foot = s.Point + n * Vec2.Dot(at - s.Point, n);
                var away = (foot - s.Point).Length > 1e-9 ? (foot - s.Point).Normalized() : n;
                // The style's extSuppress leaves off the line at the first point or the last, as a kind's at its a or b.
                if (!((i == 0 || i == st.Count - 1) && style.SuppressesExtension(i == 0 ? 0 : 1)))
                    mk.Line(DimensionKinds.Ext(style, c.Mm, s.Point, away, (foot - s.Point).Length, s.Point + away * (style.ExtGap * c.Mm), 0),
                        foot + away * (style.ExtOver * c.Mm), "DIMENSION", style.ExtWeightOr(Pens.Default.Overhead), extColor, extDash);
                // Each end's mark points out of the line; a point within a chain takes one pointing along it.
                DimensionKinds.Tick(mk, style, c.Mm, style.DimLineWeightOr(Pens.Default.Overhead), lineColor, foot, Vec2.Dot(s.Point - sorted[0], u) < 1e-9 ? -u : u);
                mk.Snaps.Add(s.Point);
            }
            mk.Line(line[0], line[^1], "DIMENSION", style.DimLineWeightOr(Pens.Default.Overhead), lineColor, dash);
            var offsets = OffsetsOf(dim.Attrs, line.Count - 1).ToList();
            var openings = OpeningRows(c, style) is { } f ? (f, OpeningHeights.Of(c)) : default;
            var angle = -Standards.ReadableDeg(-Math.Atan2(u.Y, u.X) * 180 / Math.PI);
            var up = new Vec2(-Math.Sin(angle * Math.PI / 180), Math.Cos(angle * Math.PI / 180));
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var len = (line[i + 1] - line[i]).Length;
                if (len < 1e-9) continue;
                var mid = (line[i] + line[i + 1]) * 0.5 + (offsets[i] ?? default);
                var label = dim.Str("text") is { Length: > 0 } s && line.Count == 2 ? s : Standards.FormatDimension(len, style.Unit, style.Precision, style.SuppressesZeros);
                mk.Text(new PenText(mid + up * (style.TextGap * c.Mm), label, text.Height, angle, "middle", "bottom", text.Bold, text.Font, text.Italic), color);
                if (openings.f is { } format && OpeningHeights.Spanned(c, openings.Item2, sorted[i], sorted[i + 1], u) is { } o)
                    foreach (var (row, k) in OpeningHeights.Rows(format, o, style.Unit, style.Precision, style.SuppressesZeros).Select((r, k) => (r, k)))
                        mk.Text(new PenText(mid - up * (style.TextGap * c.Mm + OpeningHeights.Pitch * text.Height * c.Mm * k), row, text.Height, angle, "middle", "top", false, text.Font, text.Italic), color);
            }
            mk.Data = new JsonObject { ["at"] = J(at), ["dir"] = J(u) };
            yield return mk;
        }
    }

    /// <summary>How a style writes the heights of the openings its gaps span: the format, or null when it doesn't.</summary>
    static string? OpeningRows(ViewContext c, DimStyle style) => style.OpeningHeight is "number" or "h" or "hp" or "slash" ? style.OpeningHeight : null;
}
