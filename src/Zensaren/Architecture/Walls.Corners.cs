/*
 * Works out how each layer band of a straight wall meets the walls it joins at its ends, and where
 * walls crossing it cut it into pieces. LayerCorners walks the wall's L and T joins, keeps at most
 * one per end, and asks LayerCorner for a function that maps a band to its start and end setbacks.
 * LayerCrossings walks T and X joins and returns a function that lists, for each band, pairs of
 * cut lines across the wall. Pieces then removes the strip between each such pair from a footprint
 * polygon. CoreThrough decides whose layers go through: first by band ranks, then by element
 * ranks, then by the join's own flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Walls
{
    /// <summary>
    /// Slot 0 of the result is the start end and slot 1 the end; a slot stays null when no
    /// qualifying join reaches that end.
    /// </summary>
    static Func<Band, (double Start, double End)>?[] LayerCorners
        (IModelView m, Entity wall, IPathElements paths, Vec2 start, Vec2 dir, double length,
         IReadOnlyList<Band> bands, Func<Entity, int?> ranked)
    {
        var result = new Func<Band, (double Start, double End)>?[2];
        string? reason = null;
        foreach (var relation in Joins.Of(m, wall.Id))
        {
            var join = Joins.Compute(m, relation, paths, ref reason, null);
            if (join == null || join.Kind is not (JoinKind.L or JoinKind.T)) continue;

            var side = relation.Relating == wall.Id ? join.A : join.B;
            var at = side.Connection switch
            {
                Connection.Start => 0,
                Connection.End => 1,
                _ => -1,
            };
            // Only the first qualifying join at each end is used, and connections other than start
            // or end are skipped.
            if (at < 0 || result[at] != null) continue;

            var other = m.Get(Joins.Other(relation, wall.Id));
            if (other == null || Joins.IsNode(m, wall, at)) continue;
            // An end moved away from the other wall is left as drawn, as Joins.EndsOf leaves it.
            var ((o0, o1), (from, to)) = (paths.Axis(m, other), paths.Width(m, other));
            // The 0.01 tolerance is added to the other wall's full width, taken from its width
            // offsets.
            if (Polyline2.SegmentDistance(at == 0 ? Start(wall) : End(wall), o0, o1) > to - from + 0.01) continue;

            // Null ranks count as 0, so a wall ranked 3 against an unranked one gives sign 1 and
            // wins the element tie-break.
            var sign = Math.Sign((ranked(wall) ?? 0) - (ranked(other) ?? 0));
            result[at] = LayerCorner(m, start, dir, length, at == 0, bands, other, join.Style, side.RunsThrough, join.Kind == JoinKind.T, sign);
        }
        return result;
    }

    /// <summary>
    /// Takes the highest rank among core bands; with no core band it uses the rank of the thickest
    /// band, the first listed on equal thickness.
    /// </summary>
    static int CoreRank(IReadOnlyList<Band> bands) => bands.Where(b => b.Core).Select(b => b.Rank).DefaultIfEmpty(
        bands.OrderByDescending(b => b.To - b.From).First().Rank).Max();

    /// <summary>
    /// True means this wall's layers run through and false means the other's do; a higher core rank
    /// decides first, then the element sign if allowed, else the fallback, which may be null.
    /// </summary>
    static bool? CoreThrough(IReadOnlyList<Band> mine, IReadOnlyList<Band> theirs, int elementSign, bool byElement, bool? fallback)
    {
        var compare = CoreRank(mine).CompareTo(CoreRank(theirs));
        if (compare != 0) return compare > 0;
        if (byElement && elementSign != 0) return elementSign > 0;
        return fallback;
    }

    /// <summary>
    /// Walking in from the positive face (side &gt; 0) or the negative face, this returns the outer
    /// edge of the first band ranked at least as high as the layer. For example, bands 0–0.2 rank
    /// 1, 0.2–0.8 rank 3 and 0.8–1 rank 1 against a layer of rank 2 give 0.8 for side 1 and 0.2 for
    /// side -1.
    /// </summary>
    static double TeeStop(Band layer, IReadOnlyList<Band> other, int side)
    {
        foreach (var band in side > 0
            ? other.OrderByDescending(b => b.To).ThenByDescending(b => b.From)
            : other.OrderBy(b => b.From).ThenBy(b => b.To))
        {
            if (band.Rank >= layer.Rank) return side > 0 ? band.To : band.From;
        }
        // With no such band, the positive stop becomes the least From and the negative stop the
        // greatest To, so LayerCrossings cuts nothing for that layer.
        return side > 0 ? other.Min(b => b.From) : other.Max(b => b.To);
    }

    /// <summary>
    /// Where one of this wall's layers meets another wall it joins.
    /// </summary>
    static Func<Band, (double Start, double End)>? LayerCorner
        (IModelView m, Vec2 start, Vec2 dir, double length, bool atStart, IReadOnlyList<Band> bands, Entity other, JoinStyle style, bool runsThrough, bool tee, int elementSign)
    {
        // Arcs, walls shorter than MinLength and walls parallel within 1e-6 get no corner, since
        // the line intersection in Run would be undefined.
        if (PathCurve.Of(other).IsArc) return null;

        var os = Start(other);
        var end = End(other);
        if ((end - os).Length < MinLength) return null;
        var od = (end - os).Normalized();
        var cross = Vec2.Cross(dir, od);
        if (Math.Abs(cross) < 1e-6) return null;

        var left = dir.Perp;
        // at is the joined end of this wall and across is its opposite end.
        var at = atStart ? start : start + dir * length;
        var across = atStart ? start + dir * length : start;
        // side is where the other wall's farther end lies relative to this wall's left; theirs is
        // which side of the other wall this wall's far end lies on.
        var side = Math.Sign(Vec2.Dot(((os - at).Length > (end - at).Length ? os : end) - at, left));
        var theirs = Math.Sign(Vec2.Dot(across - at, od.Perp));
        if (side == 0 || theirs == 0) return null;

        var theirBands = Section(m, other);
        var me = new CornerEdges(bands, side);
        var them = new CornerEdges(theirBands, theirs);

        // Standard joins allow the element tie-break, and mitre joins pass no fallback, so a full
        // tie at a mitre leaves through null.
        var through = CoreThrough(bands, theirBands, elementSign, style == JoinStyle.Standard, style == JoinStyle.Mitre ? null : runsThrough);

        // The offset across the other wall at which an edge of the band stops.
        double StopOffset(Band band, double value) => them.Turn(me, band, value, through);

        // How far past this end the band's edge at the offset value across this wall runs to the line
        // at the offset w across the other; dividing by the cross product stretches the run for skewed
        // joins, e.g. a cross of 0.5 doubles it.
        double Run(double value, double w) =>
            Vec2.Cross(os + od.Perp * w - at - left * value, od) / Vec2.Cross(atStart ? -dir : dir, od);

        // If the bands cover offsets 0 to 1 and this wall goes through, or through is undecided at
        // a tee that HoldsAgainst accepts for the band, the band gets zero setbacks. Otherwise
        // CornerEdges pulls the band back to where each edge meets its stop line.
        return band => bands[0].From <= 0 && bands[^1].To >= 1 && (through ?? (tee && HoldsAgainst(them, band))) ? default
            : me.Pullback(band, (value, facing) => Run(value, StopOffset(band, value)), side).Setbacks();
    }

    /// <summary>
    /// Bands are keyed by their index in bands, and each cut is a pair of lines along the other
    /// wall at offsets across it.
    /// </summary>
    static Func<Band, List<(Cutter From, Cutter To)>> LayerCrossings
        (IModelView m, Entity wall, IPathElements paths, Vec2 start, Vec2 dir, IReadOnlyList<Band> bands, Func<Entity, int?> ranked)
    {
        var gaps = new Dictionary<int, List<(Cutter From, Cutter To)>>();
        var left = dir.Perp;
        string? reason = null;
        foreach (var relation in Joins.Of(m, wall.Id))
        {
            var join = Joins.Compute(m, relation, paths, ref reason, null);
            if (join == null || join.Kind is not (JoinKind.T or JoinKind.X)) continue;

            var side = relation.Relating == wall.Id ? join.A : join.B;
            // At a T, this wall is cut only when its side runs through.
            if (join.Kind == JoinKind.T && !side.RunsThrough) continue;

            var other = m.Get(Joins.Other(relation, wall.Id));
            if (other == null || PathCurve.Of(other).IsArc) continue;

            var os = Start(other);
            var end = End(other);
            if ((end - os).Length < MinLength) continue;
            var od = (end - os).Normalized();
            if (Math.Abs(Vec2.Cross(dir, od)) < 1e-6) continue;

            var theirBands = Section(m, other);

            var ownRank = ranked(wall) ?? 0;
            var otherRank = ranked(other) ?? 0;
            var comparison = Math.Sign(ownRank - otherRank);
            var crossing = join.Kind == JoinKind.T
                || CoreThrough(bands, theirBands, comparison, true, side.RunsThrough) == true;

            Cutter At(double value) => new(os + od.Perp * value, od);

            if (crossing)
            {
                var sides = join.Kind == JoinKind.X
                    ? (new[] { 1, -1 })
                    : new[]
                    {
                        Math.Sign(Vec2.Dot(((os - join.Point).Length > (end - join.Point).Length
                            ? os : end) - join.Point, left)),
                    };
                // Skips the join when the other wall's far end lies on this wall's axis.
                if (sides[0] == 0) continue;

                var thickBands = theirBands
                    .Where(e => e.To - e.From > 1e-12)
                    .Select(e => (Band: e, Along: new List<(int Connection, double Value)>()))
                    .ToList();
                foreach (var layer in bands)
                {
                    var spans = thickBands
                        .Where(x => x.Band.Rank >= layer.Rank)
                        .Select(x => (From: x.Band.From, To: x.Band.To))
                        .OrderBy(x => x.From)
                        .ToList();

                    // Spans of the other wall's bands ranked at least as high as this layer are
                    // merged when they overlap or touch within 1e-9. For example, 0–0.2, 0.2–0.5
                    // and 0.7–1 become 0–0.5 and 0.7–1, giving one cut per merged span.
                    var merged = new List<(double From, double To)>();
                    foreach (var span in spans)
                    {
                        if (merged.Count > 0 && span.From <= merged[^1].To + 1e-9)
                            merged[^1] = (merged[^1].From, Math.Max(merged[^1].To, span.To));
                        else
                            merged.Add(span);
                    }

                    foreach (var (low, high) in merged)
                        Cut(layer, At(low), At(high));
                }
            }
            else
            {
                foreach (var layer in bands)
                {
                    var v = TeeStop(layer, theirBands, 1);
                    var w = TeeStop(layer, theirBands, -1);
                    // A cut is made only when the positive stop lies beyond the negative one.
                    if (v > w + 1e-9) Cut(layer, At(w), At(v));
                }
            }
        }

        // The local function is returned as a delegate over gaps, which is fully filled by this
        // point.
        return Gaps;

        // Matching uses Equals, so among equal bands the first index wins; an unknown band maps to
        // -1.
        int Key(Band band)
        {
            for (var i = 0; i < bands.Count; ++i)
            {
                if (bands[i].Equals(band)) return i;
            }
            return -1;
        }

        void Cut(Band band, Cutter low, Cutter high)
        {
            var key = Key(band);
            if (!gaps.TryGetValue(key, out var list)) gaps[key] = list = new();
            list.Add((low, high));
        }

        // A band with no cuts gets a fresh empty list, which is not stored.
        List<(Cutter From, Cutter To)> Gaps(Band band)
            => gaps.TryGetValue(Key(band), out var list) ? list : new();
    }

    /// <summary>
    /// Pieces reduced below three vertices or to an area of 1e-8 or less are dropped.
    /// </summary>
    static List<IReadOnlyList<Vec2>> Pieces
        (IReadOnlyList<Vec2> footprint, IReadOnlyList<(Cutter From, Cutter To)> gaps, Vec2 start, Vec2 dir, double length)
    {
        var pieces = new List<IReadOnlyList<Vec2>> { footprint };
        if (gaps.Count == 0) return pieces;

        // anchor lies a wall length plus one unit before the start and far lies one unit past the
        // end, so both sit outside any cut across the wall.
        var anchor = start - dir * (length + 1);
        var far = start + dir * (2 * length + 1);
        foreach (var (a, b) in gaps)
        {
            // Ordering the two cutters by where they cross the axis makes first the one nearer the
            // start.
            var (first, second) = Along(a) <= Along(b) ? (a, b) : (b, a);
            // These signs orient each test so that the anchor's side of the first line and the far
            // side of the second line give positive values, leaving the strip between the lines to
            // drop out.
            var f = Math.Sign(Linear(first, anchor));
            var s = Math.Sign(Linear(second, far));

            var kept = new List<IReadOnlyList<Vec2>>();
            foreach (var piece in pieces)
            {
                var kept1 = Polygon2.ClipHalf(piece, p => Linear(first, p) * f, 0);
                var kept2 = Polygon2.ClipHalf(piece, p => Linear(second, p) * s, 0);
                if (kept1.Count >= 3 && Math.Abs(Polygon2.SignedArea(kept1)) > 1e-8)
                    kept.Add(kept1);
                if (kept2.Count >= 3 && Math.Abs(Polygon2.SignedArea(kept2)) > 1e-8)
                    kept.Add(kept2);
            }
            pieces = kept;
        }
        return pieces;

        // The parameter along this wall's axis at which a cut's line crosses it.
        double Along(Cutter cutter)
            => Vec2.Cross(cutter.Point - start, cutter.Dir) / Vec2.Cross(dir, cutter.Dir);
    }
}
