using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class SurfaceHatches
{
    public const string Layer = "SURFACE-HATCH";
    public const string FillLayer = "SURFACE-FILL";
    public const int MaxSegments = 300000;

    /// elevation and section views only, where the view style asks for surface hatches
    public static bool Allowed(IModelView m, Entity view, ViewSpec spec) => spec.Kind is "elevation" or "section"
        && ViewStyles.Of(m, view).SurfaceHatch;

    /// visibility caches per view key; cleared once they reach 64 entries
    static readonly Dictionary<string, ViewFaces.VisibilityCache> Caches = [];

    static ViewFaces.VisibilityCache CacheOf(string viewId) { lock (Caches)
    {
        if (Caches.TryGetValue(viewId, out var c)) return c;
        // Dropping every entry at once bounds memory; a cleared view only rebuilds its visibility
        // on the next call.
        if (Caches.Count >= 64) Caches.Clear();   // warm, not load bearing
        return Caches[viewId] = new ViewFaces.VisibilityCache();
    } }

    /// one piece of a view's scene at its model station, with the spec it was projected with
    public sealed record Piece(ViewSpec Spec, double Station, Func<ViewFaces> Scene, int Index = 0);

    /// hatch and fill pens for the visible faces of a view whose material has a hatch or a fill;
    /// the pieces are hatched in turn until the segment budget is spent
    public static List<Pen> PensOf(IModelView m, Entity view, IReadOnlyList<Piece> pieces,
        IReadOnlyList<DrawPart> parts, Pens.Options options,
        Dictionary<string, string> seamKeys)
    {
        if (pieces.Count == 0 || !Allowed(m, view, pieces[0].Spec)) return [];
        /// resolved once per material id, not per part
        var resolved = new Dictionary<string, ResolvedMaterial?>();
        ResolvedMaterial? Material(string? id)
        {
            if (id == null) return null;
            if (resolved.TryGetValue(id, out var r)) return r;
            // An id not found in the model is resolved by name, unless it is a valid global id,
            // which then resolves to nothing.
            var found = m.Get(id) is { } e ? MaterialGraphics.Resolve(e, "elevation", null)
                : GlobalId.IsValid(id) ? null : MaterialGraphics.Resolve(null, "elevation", id);
            // Membranes and materials with neither hatch nor fill are stored as null, so their
            // parts are skipped and never looked up again.
            return resolved[id] = found is { Membrane: false } && (found.Hatch != null || found.Fill != null) ? found : null;
        }
        var graphics = parts.Select(p => Material(p.Material)).ToArray();
        if (graphics.All(g => g == null)) return [];
        var joins = ViewStyles.Of(m, view).Joins;
        var pens = new Dictionary<string, Pen>();
        var budget = MaxSegments;
        foreach (var piece in pieces)
        {
            // Once the budget is spent, the remaining pieces get no fills or solid cuts either,
            // not only no hatch lines.
            if (budget <= 0) break;
            // With several pieces, each gets its own cache key, so their visibility results do not
            // overwrite one another.
            Hatch(m, view.Id + (pieces.Count > 1 ? "#" + piece.Index : ""), piece, parts, graphics, joins, options, seamKeys, pens, ref budget);
        }
        /// fills first, then solid cuts, then hatch lines
        return pens.Values.Where(p => p.Loops.Count > 0 || p.Segments.Count > 0)
            .OrderBy(p => p.Layer == FillLayer ? 0 : p.Fill != null ? 1 : 2).ToList();
    }

    static void Hatch(IModelView m, string cacheKey, Piece piece, IReadOnlyList<DrawPart> parts,
        ResolvedMaterial?[] graphics, bool joins, Pens.Options options,
        Dictionary<string, string> seamKeys, Dictionary<string, Pen> pens, ref int budget)
    {
        var spec = piece.Spec;
        var scene = piece.Scene();
        var cache = CacheOf(cacheKey).For(scene);
        var faces = scene.VisibleAll(s => graphics[s.Face.Owner] != null, cache);
        if (faces.Count == 0) return;
        var window = WindowOf(spec);
        /// the piece is laid out at its station along the paper's x axis
        var shift = new Vec2(piece.Station, 0);
        Vec2 Anchored(Vec2 p) => p + shift;
        /// a face's seam group: its seam key (or its element), its normal and its plane offset
        string Group(ViewFaces.Seen s)
        {
            var part = parts[s.Face.Owner];
            var seamKey = Views.SeamKeyOf(m, part.Material, part.Class, seamKeys) ?? "\u0001" + part.Element;
            /// without joins, each element keeps a group of its own
            if (!joins) seamKey += "\0" + part.Element;
            var n = s.Face.Normal;
            // The plane's distance from the origin, so parallel faces at different depths fall
            // into separate groups.
            var offset = Vec3.Dot(s.Face.Loops[0][0], n);
            // Rounding to three decimals lets nearly equal normals and offsets share a group; the
            // invariant culture keeps the key independent of the locale's decimal separator.
            return FormattableString.Invariant($"{seamKey}|{Math.Round(n.X, 3)},{Math.Round(n.Y, 3)},{Math.Round(n.Z, 3)}|{Math.Round(offset, 3)}");
        }
        /// pens are shared by key across faces and pieces
        Pen SharedPen(string key, Func<Pen> make) => pens.TryGetValue(key, out var p) ? p : pens[key] = make();
        CategoryGraphics? Category(string? cls)
        {
            var cat = LineStyles.CategoryOf(cls);
            return cat == null || options.Categories == null || !options.Categories.TryGetValue(cat, out var gr) ? null : gr;
        }
        /// the anchor of each seam group is the minimum of its faces' vertices on the face axes,
        /// so the pattern cells line up across the group
        var anchors = new Dictionary<string, (Vec2 Min, bool Set)>();
        var groups = new string?[faces.Count];
        for (var i = 0; i < faces.Count; i++)
        {
            var (seen, cells) = faces[i];
            // Only faces with cells whose material aligns hatches by "layer" get a group; the rest
            // keep null and are hatched in paper coordinates.
            if (cells.Count == 0 || graphics[seen.Face.Owner] is not { HatchAlign: "layer" }) continue;
            var group = groups[i] = Group(seen);
            var (hx, vx) = Axes(seen.Face.Normal, scene.Frame);
            // The first face of a group starts from MaxValue, so any vertex replaces it.
            var anchor = anchors.TryGetValue(group, out var known) ? known.Min : new Vec2(double.MaxValue, double.MaxValue);
            foreach (var l in seen.Face.Loops) foreach (var p in l)
                anchor = new Vec2(Math.Min(anchor.X, Vec3.Dot(p, hx)),
                    Math.Min(anchor.Y, Vec3.Dot(p, vx)));
            anchors[group] = (anchor, true);
        }
        /// millimetres to paper at the view's scale
        var mmScale = options.Scale / 1000.0;
        for (var i = 0; i < faces.Count; i++)
        {
            var (seen, polys) = faces[i];
            var part = parts[seen.Face.Owner];
            var g = graphics[seen.Face.Owner]!;
            // Hidden categories lose their fill as well as their hatch.
            if (Category(part.Class)?.Hidden ?? false) continue;
            if (window != null)
                polys = [.. polys.Select(c => ClipBox(c, window.Value.Item1, window.Value.Item2)).Where(c => c.Length >= 3)];
            if (polys.Count == 0) continue;
            var loops = polys.Select(l => (IReadOnlyList<Vec2>)l).ToList();
            if (g.Fill != null) SharedPen("fill:" + g.Fill,
                () => new Pen(FillLayer, null, 0, g.Fill)).Loops.AddRange(polys.Select(c => c.Select(Anchored).ToArray()));
            if (g.Hatch == null) continue;
            var pattern = HatchLibrary.Find(g.Hatch, options.Patterns);
            if (pattern == null) continue;
            /// a colour from the element colours wins, else the category's line colour
            var color = options.ElementColors?.GetValueOrDefault(part.Element) ?? Category(part.Class)?.LineColor ?? "#000000";
            if (pattern.Solid)
            {
                /// solid patterns: the element colour, else the material fill, else the hatch colour
                var solid = options.ElementColors?.GetValueOrDefault(part.Element) ?? g.Fill ?? color;
                SharedPen("solid:" + solid, () => new Pen(Layer, null, 0, solid))
                    .Loops.AddRange(polys.Select(c => c.Select(Anchored).ToArray()));
                continue;
            }
            /// line patterns are skipped once the budget is spent
            if (budget <= 0) continue;
            /// the material's hatch pen through the pen table at the view scale, else the default pen width
            var width = g.HatchPen is { } pen
                ? LineStyles.PenWidth(options.Table ?? LineStyles.DefaultPenTable(), pen, options.Scale)
                : Pens.Default.Overhead;

            var target = SharedPen($"hatch:{color}:{width}", () => new Pen(Layer, color, width));
            if (BattHatch.Is(pattern))
            {
                /// batt segments over the face's view, kept where their midpoint lies in a clipped cell
                var segs = BattHatch.Segments([.. seen.View.Select(l => (IReadOnlyList<Vec2>)l)], 0, budget)
                    .Where(x => polys.Any(c => InConvex(c, (x.A + x.B) * 0.5))).ToList();
                budget -= segs.Count;
                target.Segments.AddRange(segs.Select(x => (Anchored(x.A), Anchored(x.B))));
            }
            else
            {
                // An edge-on face has no affine map and falls back to the paper-space hatch below.
                if (groups[i] is { } group
                    && Affine(seen.Face.Normal, Vec3.Dot(seen.Face.Loops[0][0], seen.Face.Normal), scene.Frame) is { } map)
                {
                    /// hatched in the face plane's own coordinates, anchored on the seam group, and mapped back
                    var (apply, back) = map;
                    var r = HatchFill.Segments([.. loops.Select(l => l.Select(apply).ToArray())],
                        pattern, new HatchOptions(g.HatchScale * mmScale, g.HatchAngle, anchors[group].Min, budget)).lines;
                    budget -= r.Count;
                    // Segments come back in face coordinates; they are mapped to paper first and
                    // then shifted to the station.
                    target.Segments.AddRange(r.Select(x => (Anchored(back(x.A)), Anchored(back(x.B)))));
                }
                else
                {
                    var r = HatchFill.Segments([.. loops.Select(l => l.Select(Anchored).ToArray())],
                        pattern, new HatchOptions(g.HatchScale * mmScale, g.HatchAngle, null, budget)).lines;
                    budget -= r.Count;
                    // The loops were already shifted before hatching, so the segments are used as they
                    // are.
                    target.Segments.AddRange(r.Select(x => (x.A, x.B)));
                }
            }
        }
    }

    /// the section window; none when the spec sets neither span nor rise
    public static ((double, double), (double, double))? WindowOf(ViewSpec spec)
    {
        var open = (double.NegativeInfinity, double.PositiveInfinity);
        // A missing span or rise is open on both sides, so only the given axis clips.
        return spec.Span == null && spec.Rise == null ? null
            : (spec.Span ?? open, spec.Rise ?? open);
    }

    /// <summary>
    /// Works for either winding, because only a change of sign fails; a point on an edge counts as
    /// inside.
    /// </summary>
    static bool InConvex(Vec2[] c, Vec2 p)
    {
        var sign = 0;
        for (var i = 0; i < c.Length; i++)
        {
            var a = c[i]; var b = c[(i + 1) % c.Length];
            var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            // Near-zero crosses (the point on an edge's line) carry no side and are ignored.
            if (Math.Abs(cross) < 1e-12) continue;
            var s = Math.Sign(cross);
            if (sign == 0) sign = s; else if (s != sign) return false;
        }
        return true;
    }

    /// the face's own axes: horizontal along the face, or the view's right projected onto a level
    /// face; the signs pin the basis to the view's, so the drawing does not mirror with the normals
    static (Vec3 H, Vec3 V) Axes(Vec3 n, ViewFrame view)
    {
        var h = Vec3.Cross(Vec3.UnitZ, n);
        // A level face has a normal along Z, so the cross product vanishes; the view's right with
        // its normal component removed is used instead.
        if (h.Length < 1e-6) h = view.Right - n * Vec3.Dot(view.Right, n);
        h = h.Normalized();
        // The horizontal axis points with the view's right, and the vertical axis with its up, so
        // opposite normals do not mirror the pattern.
        if (Vec3.Dot(h, view.Right) < 0) h = -h;
        var v = Vec3.Cross(n, h).Normalized();
        if (Vec3.Dot(v, view.Up) < 0) v = -v;
        return (h, v);
    }

    /// paper to face plane coordinates and back, about the plane's origin mapped to paper;
    /// none for a face seen edge on
    static (Func<Vec2, Vec2> Apply, Func<Vec2, Vec2> Back)? Affine(Vec3 n, double offset, ViewFrame view)
    {
        var (s, w) = Axes(n, view);
        var a = Vec3.Dot(s, view.Right);
        var b = Vec3.Dot(w, view.Right);
        var c = Vec3.Dot(s, view.Up);
        var d = Vec3.Dot(w, view.Up);
        // The paper basis of the face axes is the matrix [a b; c d]; apply inverts it.
        var det = a * d - b * c;
        // A face seen edge-on makes this determinant near zero.
        if (Math.Abs(det) < 1e-6) return null;
        // The plane's point nearest the origin, mapped to paper, is the origin of the face
        // coordinates.
        var o = view.Map(n * offset);
        Func<Vec2, Vec2> apply = p =>
        {
            var x = p.X - o.X;
            var y = p.Y - o.Y;
            // For example, with a=1, b=0, c=0, d=2 and det=2, the paper offset (4, 6) maps to (4,
            // 3), and back gives 4 and 2·3=6.
            return new Vec2((d * x - b * y) / det, (a * y - c * x) / det);
        };
        Func<Vec2, Vec2> back = q => new Vec2(o.X + a * q.X + b * q.Y, o.Y + c * q.X + d * q.Y);
        return (apply, back);
    }

    public static Vec2[] ClipBox(Vec2[] poly, (double, double) xs, (double, double) ys) =>
        Polygon2.ClipBox(poly, xs.Item1, ys.Item1, xs.Item2, ys.Item2, 0).ToArray();
}
