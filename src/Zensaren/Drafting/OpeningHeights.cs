using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// The sill/height readout for wall openings. A mark like `D1` says what kind a door or window is,
/// not where it sits up its wall, so a reader builds the opening without looking the height up in
/// a schedule. One model, the elevation and the plan read it, and because plan, section, and
/// elevation are all really the model the same readout names openings in every one of them.
public static class OpeningHeights
{
    public const double Pitch = 1.4;

    public const double Reach = 0.03;
    public const double Across = 0.05;
    private const double NoSill = 0.001;

    /// Every opening in the model, whichever storey it sits on.
    public static List<WallOpening> Of(ViewContext c) =>
        c.Services?.All<IWallOpenings>().SelectMany(s => s.Openings(c.Model)).ToList() ?? [];

    /// The opening whose frame, mapped into the view, spans the gap from `a` to `b` along `u`.
    /// Both ends must lie within `Reach` of the frame's ends along `u`, and both points must lie
    /// within `Across` of the frame across it; of those that qualify, the closest fit wins. In a
    /// plan only openings on the view's storey (or with no storey) are considered.
    public static WallOpening? Spanned(
        ViewContext c, IReadOnlyList<WallOpening> openings, Vec2 a, Vec2 b, Vec2 u)
    {
        var perp = u.Perp;
        var lo = Math.Min(Vec2.Dot(a, u), Vec2.Dot(b, u));
        var hi = Math.Max(Vec2.Dot(a, u), Vec2.Dot(b, u));
        // A gap shorter than `NoSill` along `u` matches nothing.
        if (hi - lo < NoSill) return null;
        var vs = Vec2.Dot(a, perp);
        var vt = Vec2.Dot(b, perp);
        var storey = c.Kind == "plan" ? c.View.Str("storeyId") : null;
        (WallOpening Opening, double Fit)? found = null;
        foreach (var o in openings)
        {
            // Openings without a storey pass in every plan, and outside a plan no storey filter
            // applies.
            if (storey != null && o.StoreyId != null && o.StoreyId != storey) continue;
            var wall = c.Map(o.Right) - c.Map(o.Left);
            // Walls whose mapped direction is not near-parallel to the gap are skipped: the cross
            // product of the unit wall and `u` must stay within 0.1 either way.
            if (wall.Length < NoSill || Math.Abs(Vec2.Cross(wall.Normalized(), u)) > .1) continue;
            // Bounds start inverted so the first mapped corner sets them.
            double xMin = double.MaxValue, xMax = double.MinValue,
                   yMin = double.MaxValue, yMax = double.MinValue;
            foreach (var corner in o.Corners)
            {
                var v = c.Map(corner);
                var x = Vec2.Dot(v, u);
                var y = Vec2.Dot(v, perp);
                if (x < xMin) xMin = x;
                if (x > xMax) xMax = x;
                if (y < yMin) yMin = y;
                if (y > yMax) yMax = y;
            }
            var fit = Math.Abs(lo - xMin) + Math.Abs(hi - xMax);
            // Each end is checked on its own, so a gap from 2.00 to 3.00 against a frame from 2.02
            // to 2.99 passes (0.02 and 0.01, both within 0.03) with fit 0.03.
            if (Math.Abs(lo - xMin) > Reach || Math.Abs(hi - xMax) > Reach) continue;
            // Both picked points must fall within the frame's extent across `u`, widened by
            // `Across` on each side.
            if (vs < yMin - Across || vs > yMax + Across) continue;
            if (vt < yMin - Across || vt > yMax + Across) continue;
            // Strict less-than, so on equal fit the opening listed first is kept.
            if (found == null || fit < found.Value.Fit) found = (o, fit);
        }
        return found?.Opening;
    }

    /// The readout rows for an opening; `format` is `number` for the bare height, `h` for the
    /// height prefixed `h=`, `hp` for that plus a `p=` sill row when there is a sill, or `slash`
    /// for one line holding both as `h/p`. Any other format gives no rows.
    public static List<string> Rows(string format, WallOpening o,
        string unit, int precision, bool suppressZeros = false)
    {
        var height = Standards.FormatDimension(o.Height, unit, precision, suppressZeros);
        // A sill at or below `NoSill` counts as none, so `hp` drops its `p=` row and `slash` shows
        // the height alone.
        var sill = o.Sill > NoSill ? Standards.FormatDimension(o.Sill, unit, precision, suppressZeros) : null;
        return format switch
        {
            "number" => [height],
            "h" => ["h=" + height],
            "hp" => sill == null ? ["h=" + height] : ["h=" + height, "p=" + sill],
            "slash" => [sill == null ? height : height + "/" + sill],
            _ => [],
        };
    }
}
