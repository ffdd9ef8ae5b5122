using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

/// <summary>
/// Baked bar geometry: swept circular tubes, 6 sides, positions/indices typed arrays grouped by colour,
/// capped 2 000 000 triangles. Synchronous; reinforcement only.
/// </summary>
public static class RebarBodies
{
    public const int MaxTriangles = 2_000_000;
    public const int Sides = 6;
    public const double ArcStepDeg = 30;

    /// <summary>
    /// A centreline with its bar: diameter sets the swept tube radius; colour is "#000000" unless ColorByDiameter is
    /// on, then RebarShapes.ColorOf the diameter.
    /// </summary>
    public sealed record Chain(IReadOnlyList<Vec3> Points, double Diameter, string Color);

    public static void Register(IModuleRegistry r) =>
        r.Query("bodies", (q, a) =>
        {
            // Non-string entries in ids are dropped; an empty array matches nothing, while a
            // missing array means every element.
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet();
            Func<Entity, bool>? hides = null;
            if ((string?)a["view"] is { } v)
            {
                var view = v == "3d" ? GraphicsSets.As3dView(q.Model) : q.Model.Get(v);
                // "3d" is resolved separately and skips the class check; any other id must name a
                // ZensarenView.
                if (v != "3d" && (view is null || view.Class != "ZensarenView"))
                    throw new CommandException("Not a view.");
                var vis = VisibilityGraphics.Of(q.Model, view);
                // A probe entity of the rebar class checks whether the view hides the whole
                // category; then the answer is an empty result flagged hidden, with no geometry
                // built.
                if (vis.Hides(new Entity("", "ZensarenRebar", "Bar", new JsonObject(), null)))
                {
                    var hidden = new Result([], 0, false).ToJson();
                    hidden["hidden"] = true;
                    return hidden;
                }
                hides = vis.Hides;
                // A 3D view shows its storeys' elements only (and what no storey holds), as export.mesh writes it.
                if (view!.Str("kind") == "3d" && MeshExport.Selection(q.Model, new JsonObject { ["viewId"] = v }).Keeps is { } keeps)
                    hides = e => !keeps(e, Spatial.StoreyOf(q.Model, e.Id));
            }
            return Build(Chains(q.Model, q.Services, q.Geometry, RebarSettings.Of(q.Model), ids, hides),
                MaxTriangles).ToJson();
        });

    /// <summary>
    /// Every bar's sampled 3D centreline: the bar instances (copies skipped), then for each type-stirrup member its
    /// stirrup loops at every station and its column bars. <paramref name="ids"/> limits to those elements
    /// (everything when null); <paramref name="hides"/> skips hidden elements.
    /// </summary>
    public static IEnumerable<Chain> Chains(
        IModelView m, IServices services, Func<string, ElementGeometry?> geometry, RebarSettings st,
        ISet<string>? ids = null, Func<Entity, bool>? hides = null)
    {
        // With colouring off, every bar falls into the single "#000000" group.
        string Color(double d) => !st.ColorByDiameter ? "#000000" : RebarShapes.ColorOf(d);
        foreach (var e in m.OfClass("ZensarenRebar"))
            if (!Rebar3D.IsCopy(e) && (ids is null || ids.Contains(e.Id)) && hides?.Invoke(e) != true)
            {
                var spec = Rebars.SpecOf(e);
                foreach (var pts in Rebar3D.Bars(
                    m, services, geometry, e, st, segs => RebarBodies.Sample(segs), emitEmpty: true))
                    yield return new Chain(pts, spec.Diameter, Color(spec.Diameter));
            }
        var bases = new ColumnBars.Bases(m);
        foreach (var e in TypeStirrups.Members(m))
            if ((ids is null || ids.Contains(e.Id)) && hides?.Invoke(e) != true)
            {
                if (TypeStirrups.Of(m, e) is { } set)
                {
                    var d = set.Spec.Diameter;
                    // A throwaway stirrup spec carrying only the set's diameter; Stirrup then
                    // supplies the a and b parameters per loop.
                    var spec = new RebarSpec("stirrup", new Dictionary<string, double>(), null, d, null, null, 0, false, false, null);
                    foreach (var station in set.Stations)
                        foreach (var loop in set.LoopsAt(station))
                            yield return new Chain(Stirrup(loop, spec), d, Color(d));
                }
                if (ColumnBars.Of(m, e, bases) is { } laid)
                    foreach (var pts in laid.Bars)
                        yield return new Chain(pts, laid.Spec.Diameter, Color(laid.Spec.Diameter));
            }
    }

    /// <summary>Stirrup chain geometry: the shape's a × b segments mapped into the loop's frame from its
    /// corners.</summary>
    public static Vec3[] Stirrup(TypeStirrups.Loop loop, RebarSpec spec)
    {
        // u and v are unit-per-length axes: dividing the corner edges by A and B maps shape
        // coordinate (A, B) exactly onto the opposite corner.
        var (o, u, v) = (loop.Corners[0], (loop.Corners[1] - loop.Corners[0]) * (1.0 / loop.A),
            (loop.Corners[3] - loop.Corners[0]) * (1.0 / loop.B));
        return Sample(RebarShapes.Segments(spec with
        {
            Params = new Dictionary<string, double> { ["a"] = loop.A, ["b"] = loop.B },
        })).Select(p => o + u * p.X + v * p.Y).ToArray();
    }

    /// <summary>A bar centreline sampled to a polyline: each line segment's ends, each arc in steps of
    /// <see cref="ArcStepDeg"/> (at least 3); consecutive coincident points are dropped — pure.</summary>
    public static List<Vec2> Sample(IReadOnlyList<Seg> segs)
    {
        var pts = new List<Vec2>();
        foreach (var s in segs)
            switch (s)
            {
                case SegLine l:
                    Push(l.A); Push(l.B);
                    break;
                case SegArc a:
                {
                    // At least 3 steps even for a tiny sweep; a 90° arc gives ceil(90/30) = 3
                    // steps and 4 points, a 200° arc gives 7 steps.
                    var steps = Math.Max(3, (int)Math.Ceiling(Math.Abs(a.Sweep) / (ArcStepDeg * Math.PI / 180)));
                    // i runs to steps inclusive so the arc's end point is included; Push drops the
                    // duplicate where the next segment starts.
                    for (var i = 0; i <= steps; i++) Push(a.At(i / (double)steps));
                    break;
                }
            }
        return pts;

        void Push(Vec2 p) { if (pts.Count == 0 || (pts[^1] - p).Length > 1e-9) pts.Add(p); }
    }

    /// <summary>
    /// The render payload: triangles grouped by colour (parallel arrays per group, two triangles per quad);
    /// Build's cap truncates with Truncated = true (the total reflects what was built).
    /// </summary>
    public sealed record Group(string Color, float[] Positions, int[] Indices)
    {
        public int Triangles => Indices.Length / 3;
    }

    public sealed record Result(IReadOnlyList<Group> Groups, int Triangles, bool Truncated)
    {
        public JsonObject ToJson() => new()
        {
            ["groups"] = new JsonArray(Groups.Select(g => (JsonNode)new JsonObject
            {
                ["color"] = g.Color,
                ["positions"] = JsonValue.Create(g.Positions, RebarJson.Default.SingleArray),
                ["indices"] = JsonValue.Create(g.Indices, RebarJson.Default.Int32Array),
            }).ToArray()),
            ["triangles"] = Triangles,
            ["truncated"] = Truncated,
        };
    }

    public static Result Build(IEnumerable<Chain> chains, int cap = MaxTriangles)
    {
        var groups = new Dictionary<string, (List<float> pos, List<int> idx)>();
        // Groups are returned in order of first appearance of each colour; the dictionary order is
        // not relied on.
        var order = new List<string>();
        var total = 0;
        var truncated = false;
        foreach (var (points, diameter, color) in chains)
        {
            // Dedup here as well as in Sample, because stirrup and column chains reach Build
            // without passing through Sample; chains left with fewer than 2 points give no tube
            // and count nothing.
            var pts = Distinct(points);
            if (pts.Count < 2)
                continue;
            // For a 4-point chain: 2·6·3 = 36 side triangles + 2·4 = 8 cap triangles = 44.
            var tris = TrianglesOf(pts.Count);
            // The cap is checked before any geometry is appended, so a chain is either fully
            // emitted or not at all, and the stop is a break: later chains are not tried even if
            // smaller.
            if (total + tris > cap)
            {
                truncated = true;
                break;
            }
            if (!groups.TryGetValue(color, out var g))
            {
                groups[color] = g = ([], []);
                order.Add(color);
            }
            Tube(pts, diameter / 2, g.pos, g.idx);
            total += tris;
        }
        return new Result(
            order.Select(c => new Group(c, groups[c].pos.ToArray(), groups[c].idx.ToArray())).ToList(),
            total, truncated);
    }

    /// <summary>A closed tube over n centreline points: 2·Sides·(n−1) side triangles + the two end caps.</summary>
    public static int TrianglesOf(int points) => 2 * Sides * (points - 1) + 2 * (Sides - 2);

    // Consecutive coincident points would zero a direction (0/0) — drop them.
    static List<Vec3> Distinct(IReadOnlyList<Vec3> pts)
    {
        var o = new List<Vec3>(pts.Count);
        foreach (var p in pts)
            if (o.Count == 0 || (o[^1] - p).Length > 1e-9)
                o.Add(p);
        return o;
    }

    /// <summary>
    /// Append a swept circular tube (circular cross-section approximated by <see cref="Sides"/> facets): one ring
    /// of vertices per centreline point, quads between rings, fan caps at both ends.
    /// </summary>
    public static void Tube(
        IReadOnlyList<Vec3> pts, double radius, List<float> positions, List<int> indices)
    {
        var n = pts.Count;
        if (n < 2)
            return;
        var dirs = new Vec3[n - 1];
        for (var i = 0; i < n - 1; i++) dirs[i] = (pts[i + 1] - pts[i]).Normalized();
        // Parallel transport the reference normal along the direction field — no 90° twists at polyline corners.
        var reference = Vec3.Cross(dirs[0], Math.Abs(dirs[0].Z) > 0.9 ? new Vec3(1, 0, 0) : Vec3.UnitZ).Normalized();
        // Index of this tube's first vertex within the shared group buffers; every index below is
        // offset by it.
        var start = positions.Count / 3;
        for (var i = 0; i < n; i++)
        {
            // Ring direction: ends use their one segment; interior points use the sum of the two
            // adjacent directions, so each ring bisects the corner angle.
            var t = i == 0 ? dirs[0] : i == n - 1 ? dirs[n - 2] : dirs[i - 1] + dirs[i];
            // A sum near zero means the bar doubles back on itself; fall back to the outgoing
            // segment's direction.
            if (t.Length < 1e-9)
                t = dirs[i];
            t = t.Normalized();
            // Project the previous ring's reference onto this ring's plane so consecutive rings
            // stay aligned; only when it is parallel to the tangent is a fresh perpendicular
            // picked.
            var proj = reference - t * Vec3.Dot(reference, t);
            reference = proj.Length > 1e-9
                ? proj.Normalized()
                : Vec3.Cross(t, Math.Abs(t.Z) > 0.9 ? new Vec3(1, 0, 0) : Vec3.UnitZ).Normalized();
            var right = Vec3.Cross(t, reference);
            for (var k = 0; k < Sides; k++)
            {
                var a = 2 * Math.PI * k / Sides;
                var p = pts[i] + reference * (radius * Math.Cos(a)) + right * (radius * Math.Sin(a));
                positions.Add((float)p.X); positions.Add((float)p.Y); positions.Add((float)p.Z);
            }
        }
        for (var i = 0; i < n - 1; i++)
            for (var k = 0; k < Sides; k++)
            {
                // Vertex k of ring i; c and d are the same sides on ring i+1, and the modulo wraps
                // the last side back to vertex 0.
                var a = start + i * Sides + k;
                var b = start + i * Sides + (k + 1) % Sides;
                var c = a + Sides;
                var d = b + Sides;
                indices.Add(a); indices.Add(b); indices.Add(d);
                indices.Add(a); indices.Add(d); indices.Add(c);
            }
        // Caps: fan from the first vertex of the first ring, then of the last.
        for (var k = 1; k < Sides - 1; k++)
        {
            // The start cap runs in the opposite order to the end cap so both caps face outward
            // from the tube.
            indices.Add(start); indices.Add(start + k + 1); indices.Add(start + k);
        }
        var last = start + (n - 1) * Sides;
        for (var k = 1; k < Sides - 1; k++)
        {
            indices.Add(last); indices.Add(last + k); indices.Add(last + k + 1);
        }
    }
}
