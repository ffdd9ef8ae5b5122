namespace Zensaren.Drawing.Views;

using Zensaren.Geometry;

using Zensaren.Model;

/// <summary>
/// Assembles the line work of a <see cref="ViewSpec"/>: cut outlines, projected and hidden
/// edges from <see cref="HiddenLines"/>, overhead and hidden-below parts in a plan, symbols,
/// and silhouettes in a section or an elevation.
/// </summary>
public static class Generator
{
    /// <summary>
    /// Classes drawn as symbols in a plan rather than from their solids, unless a part is
    /// marked as cut in plan.
    /// </summary>
    public static readonly HashSet<string> SymbolicInPlan = new()
    {
        "IfcDoor", "IfcWindow", "IfcRoof", "IfcGeographicElement",
        "IfcStair", "IfcRamp", "IfcPavement", "ZensarenPlanting", "ZensarenEntourage", "IfcFurniture", "IfcShadingDevice",
        "IfcTransportElement", "ZensarenTrack", "ZensarenPlatform", "ZensarenTurnout", "ZensarenCrossing", "ZensarenLevelCrossing",
        "IfcVirtualElement",
    };

    /// <summary>Drawn hidden in a plan when it lies wholly below the plan's depth range.</summary>
    public static readonly HashSet<string> HiddenBelowInPlan = new() { "IfcFooting", "IfcPile" };

    /// <summary>'Role' of a <see cref="DrawSymbol"/> whose line role follows from where the
    /// view's cut falls: cut, overhead or projection.</summary>
    public const string StickRole = "stick";

    /// <param name="seamKey">
    /// Key handed to <see cref="HiddenLines"/> for each part: by default its
    /// <see cref="DrawPart.Material"/>, or its class when it has none.
    /// </param>
    /// <param name="silhouettes">
    /// Trees drawn flat in a section or an elevation rather than from
    /// <see cref="HiddenLines">cut solids</see>.
    /// </param>
    public static ViewDrawing Draw(
        IReadOnlyList<DrawPart> parts, ViewSpec v, IReadOnlyList<DrawSymbol>? symbols = null,
        Func<DrawPart, string>? seamKey = null, IReadOnlyList<DrawSilhouette>? silhouettes = null)
    {
        // The leading space and prefix keep a class key apart from any material name, so a part
        // without material never shares a seam key with one whose material reads like a class
        // name.
        seamKey ??= p => p.Material ?? " class:" + p.Class;

        // An upward plan is drawn on its own, looking up from the cut level.
        if (v.Kind == "plan" && v.Up)
        {
            return DrawUp(parts, v, seamKey);
        }

        var cut = new List<DPolygon>();
        var lines = new List<DLine>();
        var plan = v.Kind == "plan";
        var cutZ = v.Frame.Origin.Z;

        // A plan only takes in the parts reaching from below the cutting plane into the depth
        // below it; each solid's height range is worked out once.
        var zRanges = new Dictionary<Solid, (double Min, double Max)>(ReferenceEqualityComparer.Instance);
        (double Min, double Max) zRange(Solid s)
        {
            // Solids are cached by reference, so two equal but distinct solids are measured
            // separately.
            if (zRanges.TryGetValue(s, out var z)) return z;
            // A solid without vertices counts as spanning zero to zero rather than infinities.
            if (s.Vertices.Length == 0) return zRanges[s] = (0, 0);
            var min = double.PositiveInfinity; var max = double.NegativeInfinity;
            foreach (var q in s.Vertices) { min = Math.Min(min, q.Z); max = Math.Max(max, q.Z); }
            return zRanges[s] = (min, max);
        }

        // The second filter keeps a part whose bottom is below the cut and whose top is above the
        // bottom of the depth range; the tolerances keep a part touching the cut from below.
        var draw = parts.Where(p => plan ? p.CutInPlan || !SymbolicInPlan.Contains(p.Class) : !p.BySilhouette)
            .Where(p => !plan || zRange(p.Solid) is var z && z.Min < cutZ - 1e-9 && z.Max > cutZ - v.Below - 1e-9).ToList();

        var hl = HiddenLines.Draw(
            [.. draw.Select((p, i) => (p.Solid, i))], v.Frame, v.Cut, v.Below, v.Hidden,
            [.. draw.Select(seamKey)], v.Span, v.Rise,
            [.. draw.Select(p => p.Smooth)]);
        foreach (var c in hl.Cut)
        {
            // Owner is the index passed in with each solid, so it indexes draw, not parts.
            var p = draw[c.Owner];
            cut.Add(new DPolygon(c.Loops, p.Element, p.Class, p.Key, p.Material));
            foreach (var loop in c.Loops) for (var i = 0; i < loop.Length; i++)
                lines.Add(new DLine(loop[i], loop[(i + 1) % loop.Length], "cut", p.Element, p.Class));
        }

        // Cut lines are split where a corner of a cut polygon lies on them, so meeting
        // outlines share their end points.
        lines = SplitAtCorners(lines, cut);

        // In a plan, a part whose top stays more than BeyondFrom below the cut is drawn as
        // beyond rather than in projection.
        foreach (var p in hl.Projection)
        {
            var s = draw[p.Owner];
            lines.Add(new DLine(p.A, p.B,
                plan && v.BeyondFrom is { } ch && zRange(s.Solid).Max < cutZ - ch - 1e-4 ? "beyond" : "projection",
                s.Element, s.Class));
        }

        foreach (var h in hl.Hidden)
        {
            var p = draw[h.Owner];
            lines.Add(new DLine(h.A, h.B, "hidden", p.Element, p.Class));
        }

        // Overhead in a plan is a view looking up from the cut, taking in only what starts
        // above it within the overhead range; its Y is mirrored back into the plan's frame.
        if (plan && v.Above > 0)
        {
            // Only parts starting strictly above the cut are overhead; one crossing the cut is
            // already drawn cut in the main pass.
            var over = parts.Where(p => p.CutInPlan || !SymbolicInPlan.Contains(p.Class))
                .Where(p => { var z = zRange(p.Solid); return z.Min > cutZ + 1e-6 && z.Min < cutZ + v.Above - 1e-9; }).ToList();
            if (over.Count > 0)
            {
                // The down Y axis makes the frame look up; the overhead lines are mirrored back
                // below.
                var frame = new ViewFrame(new Vec3(0, 0, cutZ), new Vec3(1, 0, 0), new Vec3(0, -1, 0), Vec3.UnitZ);
                var r = HiddenLines.Draw(
                    [.. over.Select((p, i) => (p.Solid, i))], frame, false, v.Above, false,
                    [.. over.Select(seamKey)], null, null,
                    [.. over.Select(p => p.Smooth)]);
                foreach (var h in r.Projection)
                {
                    var p = over[h.Owner];
                    lines.Add(new DLine(new Vec2(h.A.X, -h.A.Y), new Vec2(h.B.X, -h.B.Y), "overhead", p.Element, p.Class));
                }
            }
        }

        // Lines far longer than the drawing are stray; its extent is taken from the cut and
        // from the drawn parts, the latter held to the view's span.
        var cutRange = Ranged(cut.SelectMany(c => c.Loops).SelectMany(l => l));
        var modelRange = Ranged(draw.SelectMany(p => p.Solid.Vertices).Select(v.Frame.Map));
        if (modelRange is { } m && v.Span is { } vs)
        {
            // Only X is clipped to the span; Y keeps the model's full extent.
            modelRange = (new Vec2(Math.Max(m.Min.X, vs.Min), m.Min.Y), new Vec2(Math.Min(m.Max.X, vs.Max), m.Max.Y));
        }
        // Stray lines are dropped before hidden-below parts and symbols are added, so those are
        // never filtered.
        lines = DropStray(lines, cutRange, modelRange);

        if (plan && v.Hidden)
        {
            // Only parts wholly below the depth range count, so they never repeat parts already
            // drawn by the main pass.
            var below = parts.Where(p => HiddenBelowInPlan.Contains(p.Class) && zRange(p.Solid).Max <= cutZ - v.Below + 1e-9).ToList();
            if (below.Count > 0)
            {
                // A depth of 10000 takes in any of these parts however deep they lie.
                var b = HiddenLines.Draw(
                    [.. below.Select((p, i) => (p.Solid, i))], v.Frame, false, 10000, false,
                    [.. below.Select(seamKey)], null, null,
                    [.. below.Select(p => p.Smooth)]);
                foreach (var h in b.Projection)
                {
                    var p = below[h.Owner];
                    lines.Add(new DLine(h.A, h.B, "hidden", p.Element, p.Class));
                }
            }
        }

        // A symbol given as a 3-d polyline is drawn unless it lies wholly outside the view's
        // depth range; a stick is drawn cut where the cutting plane crosses it, overhead when
        // it lies above a plan's cut, and in projection otherwise.
        if (symbols != null)
        {
            foreach (var s in symbols.Where(s => s.Points3 != null))
            {
                var all = s.Points3!;
                var outside = plan
                    ? all.All(q => q.Z > cutZ + v.Above + 1e-9) || all.All(q => q.Z < cutZ - v.Below - 1e-9)
                    : all.All(q => Vec3.Dot(q - v.Frame.Origin, v.Frame.Dir) < -1e-6) ||
                      all.All(q => Vec3.Dot(q - v.Frame.Origin, v.Frame.Dir) > v.Below + 1e-6);
                if (outside) continue;
                var ps = all.Select(v.Frame.Map).ToList();
                var role = s.Role;
                if (role == StickRole)
                {
                    var depths = all.Select(q => Vec3.Dot(q - v.Frame.Origin, v.Frame.Dir)).ToList();
                    // A stick crossing or touching the cutting plane is cut only in a cut view;
                    // otherwise it falls through to overhead or projection.
                    role = v.Cut && depths.Min() <= 1e-9 && depths.Max() >= -1e-9 ? "cut"
                        : plan && all.Min(q => q.Z) > cutZ ? "overhead" : "projection";
                }
                for (var i = 0; i + 1 < ps.Count; i++)
                {
                    lines.Add(new DLine(ps[i], ps[i + 1], role, s.Element, s.Class, null, s.Own));
                }
            }
        }

        // A symbol given as plain points is drawn as it comes in a plan, closed if it is.
        if (plan && symbols != null)
        {
            foreach (var s in symbols.Where(s => s.Points3 == null))
            {
                var n = s.Points.Count;
                // A closed symbol takes one more segment, whose end wraps to the first point.
                for (var i = 0; i + 1 < n + (s.Closed ? 1 : 0); i++)
                {
                    lines.Add(new DLine(s.Points[i], s.Points[(i + 1) % n], s.Role, s.Element, s.Class, null, s.Own));
                }
            }
        }

        List<DFill>? fills = null;
        if (!plan && silhouettes != null && silhouettes.Count > 0)
            DrawSilhouettes(silhouettes, v, lines, ref fills);

        return new ViewDrawing(cut, lines, fills, null, null);
    }

    /// <summary>
    /// Each tree flat, placed where its anchor projects onto the viewing plane. A cut view
    /// leaves out one standing in front of the cut or beyond the depth range, and any view
    /// leaves out one outside its span or above its rise.
    /// </summary>
    static void DrawSilhouettes(
        IReadOnlyList<DrawSilhouette> silhouettes, ViewSpec v, List<DLine> lines,
        ref List<DFill>? fills)
    {
        var frame = v.Frame;
        foreach (var s in silhouettes)
        {
            var depth = Vec3.Dot(s.Shape.At - frame.Origin, frame.Dir);
            // A cut view skips trees in front of the plane; an uncut view keeps them however near.
            if (v.Cut ? depth < 0 || depth > v.Below : depth > v.Below) continue;
            var origin = frame.Map(s.Shape.At);
            if (v.Span is { } span && (origin.X < span.Min || origin.X > span.Max)) continue;
            if (v.Rise is { } rise && origin.Y > rise.Max) continue;

            // What faces the viewer already is the outline as it comes (a straight trunk);
            // one with an axis takes the side or the front profile, whichever its axis points
            // along more, mirrored when that component points against the frame.
            var profile = s.Shape.Side;
            double flip = 1;
            if (!s.Shape.Facing)
            {
                var a = s.Shape.Axis!.Value;
                // The axis expressed in the frame: ax along Right, ay perpendicular to it in plan.
                var ax = a.X * frame.Right.X + a.Y * frame.Right.Y;
                var ay = -a.Y * frame.Right.X + a.X * frame.Right.Y;
                // An axis exactly between the two keeps the side profile.
                if (Math.Abs(ax) >= Math.Abs(ay))
                {
                    flip = ax < 0 ? -1 : 1;
                }
                else
                {
                    profile = s.Shape.Front;
                    flip = ay < 0 ? -1 : 1;
                }
            }

            foreach (var st in profile)
            {
                var n = st.Points.Count;
                if (n < 2) continue;
                var shape = new Vec2[n];
                for (var i = 0; i < n; i++)
                    shape[i] = new Vec2(origin.X + flip * st.Points[i].X, origin.Y + st.Points[i].Y);
                for (var i = 0; i + 1 < n + (st.Closed ? 1 : 0); i++)
                    lines.Add(new DLine(shape[i], shape[(i + 1) % n],
                        "projection", s.Element, s.Class, null, s.Own));
                // An open stroke fills nothing, and with fewer than three points there is
                // nothing to fill with.
                if (st.Closed && n >= 3 && s.Fill != null)
                    (fills ??= []).Add(new DFill(new[] { shape }, s.Element, s.Class, s.Fill));
            }
        }
    }

    static ViewDrawing DrawUp(IReadOnlyList<DrawPart> parts, ViewSpec v, Func<DrawPart, string> seamKey)
    {
        var cutZ = v.Frame.Origin.Z;
        // With no overhead range given, 10000 stands for an unbounded reach.
        var reach = v.Above > 0 ? v.Above : 10000;
        // Only what reaches above the cut plane and starts within the reach is drawn;
        // symbolic classes are left out unless they are cut in plan.
        var draw = parts
            .Where(p => p.CutInPlan || !SymbolicInPlan.Contains(p.Class))
            .Where(p => p.Solid.Vertices.Length > 0 &&
                p.Solid.Vertices.Min(q => q.Z) < cutZ + reach - 1e-9 &&
                p.Solid.Vertices.Max(q => q.Z) > cutZ + 1e-9)
            .ToList();
        // Looking up from the cut level: everything drawn falls between the cut and the far
        // side of the reach. Hidden lines are drawn only when v.Hidden asks for them.
        var frame = new ViewFrame(new Vec3(0, 0, cutZ), new Vec3(1, 0, 0), new Vec3(0, -1, 0), Vec3.UnitZ);
        var r = HiddenLines.Draw(
            [.. draw.Select((p, i) => (p.Solid, i))], frame, true, reach, v.Hidden,
            [.. draw.Select(seamKey)], null, null,
            [.. draw.Select(p => p.Smooth)]);
        var cut = new List<DPolygon>();
        var lines = new List<DLine>();
        foreach (var c in r.Cut)
        {
            var p = draw[c.Owner];
            // Each loop is mirrored and reversed, since the mirror flips its winding and reversing
            // restores it.
            var loops = c.Loops.Select(l => l.Select(Mirror).Reverse().ToArray()).ToList();
            cut.Add(new DPolygon(loops, p.Element, p.Class, p.Key, p.Material));
            foreach (var loop in loops) for (var i = 0; i < loop.Length; i++)
                    lines.Add(new DLine(loop[i], loop[(i + 1) % loop.Length], "cut", p.Element, p.Class));
        }
        // As in Draw: cut lines are split at the corners lying on them.
        lines = SplitAtCorners(lines, cut);
        foreach (var h in r.Projection)
        {
            var p = draw[h.Owner];
            lines.Add(new DLine(Mirror(h.A), Mirror(h.B), "projection", p.Element, p.Class));
        }
        foreach (var h in r.Hidden)
        {
            var p = draw[h.Owner];
            lines.Add(new DLine(Mirror(h.A), Mirror(h.B), "hidden", p.Element, p.Class));
        }
        return new ViewDrawing(cut, lines, null, null, null);
    }

    // Mirrors a point seen from below into the plan's orientation.
    static Vec2 Mirror(Vec2 p) => new(p.X, -p.Y);

    /// <summary>
    /// Splits each cut line at every corner of a cut polygon that lies on it, away from its
    /// ends, so that meeting outlines share their end points. Other lines pass unchanged.
    /// </summary>
    public static List<DLine> SplitAtCorners(List<DLine> lines, IReadOnlyList<DPolygon> cuts, double tol = 1e-6)
    {
        // Corners are binned by grid cell, so a line only tests the corners in the cells
        // its bounding box covers.
        const double G = 0.5;
        // Floor keeps negative coordinates in their own cell: with G = 0.5, X = -0.2 falls in
        // column -1, not 0.
        static (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / G), (long)Math.Floor(p.Y / G));
        var corners = new Dictionary<(long, long), List<Vec2>>();
        foreach (var c in cuts) foreach (var loop in c.Loops) foreach (var p in loop)
            {
                if (!corners.TryGetValue(Key(p), out var bin))
                    bin = corners[Key(p)] = [];
                bin.Add(p);
            }

        // With no corners at all, the input list itself is returned rather than a copy.
        if (corners.Count == 0) return lines;
        var result = new List<DLine>(lines.Count);
        var ts = new List<double>();
        foreach (var l in lines)
        {
            var d = l.B - l.A;
            var len2 = d.X * d.X + d.Y * d.Y;
            // Only cut lines split; a cut line shorter than tol has no interior to split and
            // passes unchanged.
            if (l.Role != "cut" || len2 < tol * tol)
            {
                result.Add(l);
                continue;
            }

            ts.Clear();
            var min = Key(new Vec2(Math.Min(l.A.X, l.B.X) - tol, Math.Min(l.A.Y, l.B.Y) - tol));
            var max = Key(new Vec2(Math.Max(l.A.X, l.B.X) + tol, Math.Max(l.A.Y, l.B.Y) + tol));
            var len = Math.Sqrt(len2);
            for (var gx = min.Item1; gx <= max.Item1; gx++)
            {
                // The Y range of the line within this column, widened by tol, bounds the
                // rows to look in; a vertical line takes its whole Y range.
                double v0, v1;
                if (Math.Abs(d.X) < 1e-12)
                {
                    v0 = Math.Min(l.A.Y, l.B.Y);
                    v1 = Math.Max(l.A.Y, l.B.Y);
                }
                else
                {
                    // Parameters where the line enters and leaves this column, each clamped to the
                    // segment; with d.X negative t0 exceeds t1, which the min and max below
                    // absorb.
                    var t0 = Math.Clamp((gx * G - tol - l.A.X) / d.X, 0.0, 1.0);
                    var t1 = Math.Clamp(((gx + 1) * G + tol - l.A.X) / d.X, 0.0, 1.0);
                    v0 = Math.Min(l.A.Y + d.Y * t0, l.A.Y + d.Y * t1);
                    v1 = Math.Max(l.A.Y + d.Y * t0, l.A.Y + d.Y * t1);
                }
                // Rows are held to the bounding box so a corner counted through a neighbouring
                // column is not tested twice by this column.
                var jy0 = Math.Max(min.Item2, (long)Math.Floor((v0 - tol) / G));
                var jy1 = Math.Min(max.Item2, (long)Math.Floor((v1 + tol) / G));
                for (var gy = jy0; gy <= jy1; gy++)
                {
                    if (!corners.TryGetValue((gx, gy), out var bin)) continue;
                    foreach (var c in bin)
                    {
                        var e = c - l.A;
                        var u = (e.X * d.X + e.Y * d.Y) / len2;
                        // A corner within tol of either end does not split the line.
                        if (u * len <= tol || (1 - u) * len <= tol) continue;
                        // The cross product over the length is the corner's distance off the line;
                        // farther than tol and it is not on it.
                        if (Math.Abs(e.X * d.Y - e.Y * d.X) / len > tol) continue;
                        ts.Add(u);
                    }
                }
            }

            if (ts.Count == 0)
            {
                result.Add(l);
                continue;
            }

            ts.Sort();
            var s = 0.0;
            foreach (var t in ts)
            {
                // Sorted positions closer than tol to the previous split are duplicates or
                // near-duplicates of one corner, so they make no piece.
                if ((t - s) * len <= tol) continue;
                result.Add(l with { A = l.A + d * s, B = l.A + d * t, });
                s = t;
            }

            // The last piece runs from the final split to B, so the pieces always cover the whole
            // line.
            result.Add(l with { A = l.A + d * s, });
        }

        return result;
    }

    /// <summary>
    /// Drops projection, beyond, hidden and overhead lines longer than one and a half times
    /// the larger diagonal of the cut's and the model's extents; other lines always stay.
    /// </summary>
    public static List<DLine> DropStray(List<DLine> lines, (Vec2 Min, Vec2 Max)? cut, (Vec2 Min, Vec2 Max)? model)
    {
        var cutSize = cut is { } c ? (c.Max - c.Min).Length : 0.0;
        var modelSize = model is { } m ? (m.Max - m.Min).Length : 0.0;
        var size = Math.Max(cutSize, modelSize);
        // The negated test also returns the lines unfiltered when size is NaN, and when both
        // extents are missing or a single point.
        if (!(size > 1e-9)) return lines;
        // Example: extents with diagonals 20 and 40 give a limit of 60, so a hidden line 61 long
        // is dropped.
        var limit = 1.5 * size;
        return lines.Where(l =>
        {
            // Cut lines and symbol roles are never dropped here.
            var drawn = l.Role is "projection" or "beyond" or "hidden" or "overhead";
            return !drawn || (l.B - l.A).Length <= limit;
        }).ToList();
    }

    // The bounding box of a set of points, or null when there are none.
    internal static (Vec2 Min, Vec2 Max)? Ranged(IEnumerable<Vec2> ps)
    {
        var all = ps.ToList();
        if (all.Count == 0) return null;
        return (new Vec2(all.Min(p => p.X), all.Min(p => p.Y)), new Vec2(all.Max(p => p.X), all.Max(p => p.Y)));
    }
}
