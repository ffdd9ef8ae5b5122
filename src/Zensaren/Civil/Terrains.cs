using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static class Terrains
{
    public const string Predefined = "TERRAIN";
    public const string Color = "#7a9a5a";
    public const double MinInterval = 0.05;
    public const string ParcelArcs = "parcelArcs";

    // An unset contour spacing stays unset; a set one is never finer than the minimum.
    public static double? Interval(double? asked) => asked is { } was ? Math.Max(MinInterval, was) : null;

    public static bool IsTerrain(Entity e)
        => e.Class == "IfcGeographicElement" && e.PredefinedType == Predefined;

    public static List<Vec3> Points(Entity e) => PointLists.Xyz(e.Attrs["points"], true);

    public static JsonArray PointsJson(IEnumerable<Vec3> pts)
        => new([.. pts.Select(p => new JsonArray(p.X, p.Y, p.Z))]);

    static readonly ConditionalWeakTable<Entity, Terrain> Cache = new();

    /// <summary>
    /// The terrain is built once per entity instance and reused. The table holds it weakly, so it
    /// goes when the entity does.
    /// </summary>
    public static Terrain Of(Entity e)
        => Cache.GetValue(e, static x =>
        {
            var (pts, edges) = Surveyed(x);
            // Sculpting moves the surveyed points before triangulation, but the breakline edges
            // keep their indices.
            return new Terrain(Tin.Delaunay(Sculpt.Apply(pts, edges, Sculpt.Of(x)), edges));
        });

    // The same rebuild without the sculpting: the land as it was found.
    static readonly ConditionalWeakTable<Entity, Terrain> ExistingCache = new();

    public static Terrain Existing(Entity e)
        => ExistingCache.GetValue(e, static x =>
        {
            var (pts, edges) = Surveyed(x);
            return new Terrain(Tin.Delaunay(pts, edges));
        });

    // Breaklines go in first, each of their segments a constrained edge of the triangulation; a survey point
    // lying on one takes the line's height there. Heights are taken relative to the terrain's datum.
    static (List<Vec3> Points, List<(int, int)> Edges) Surveyed(Entity e)
    {
        // Breaklines with fewer than two points are already gone here, so every line below gives
        // at least one edge.
        List<IReadOnlyList<Vec3>> lines = Breaklines(e);
        double datum = e.Num("datum", 0);

        List<Vec3> pts = [];
        List<(int, int)> edges = [];
        foreach (IReadOnlyList<Vec3> line in lines)
        {
            for (int i = 0; i < line.Count; i++)
            {
                // Joins the previous point of this line, at pts.Count - 1, to the index the next
                // Add will give. The Add comes after, so the first point of each line starts no
                // edge and lines never join each other.
                if (i > 0) edges.Add((pts.Count - 1, pts.Count));
                pts.Add(line[i]);
            }
        }

        // Survey points come after all breakline points, so the edge indices above stay valid. A
        // point within about 1 mm in plan of a breakline takes that line's height.
        pts.AddRange(Points(e).Select(p => OnBreakline(lines, p) is { } z ? p with { Z = z } : p));

        // Heights are stored above the datum. For example, Z 105 with datum 100 is kept as 5.
        return (pts.Select(p => p with { Z = p.Z - datum }).ToList(), edges);
    }

    static double? OnBreakline(List<IReadOnlyList<Vec3>> lines, Vec3 p)
    {
        foreach (IReadOnlyList<Vec3> line in lines)
        {
            for (int i = 0; i + 1 < line.Count; i++)
            {
                Vec3 a = line[i], d = line[i + 1] - a;
                double len2 = d.X * d.X + d.Y * d.Y;
                // A segment that is vertical or zero-length in plan has no plan direction. It is
                // skipped, which also avoids dividing by zero.
                if (len2 < 1e-12) continue;

                // t is where p projects onto the segment in plan, from 0 at a to 1 at the next
                // point. For a = (0,0,10), next = (4,0,14) and p = (1,0), t is 0.25 and the height
                // returned is 11.
                double t = ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2;
                if (t is < 0 or > 1) continue;

                double dx = a.X + d.X * t - p.X, dy = a.Y + d.Y * t - p.Y;
                // The squared plan distance is compared, so 1e-6 means 1 mm. The first segment
                // within reach wins.
                if (dx * dx + dy * dy <= 1e-6) return a.Z + (d.Z * t);
            }
        }

        return null;
    }

    // Each breakline is an array of points; one with fewer than two points is ignored.
    public static List<IReadOnlyList<Vec3>> Breaklines(Entity e)
        => e.Attrs["breaklines"] is JsonArray a
            ? [.. a.OfType<JsonArray>().Select(l => (IReadOnlyList<Vec3>)PointLists.Xyz(l, true)).Where(l => l.Count >= 2)]
            : [];

    // The platforms cut into this terrain: its earthworks cuts that are not ditches.
    public static IEnumerable<Entity> Pads(IModelView m, string terrainId)
        => m.RelatedOf(terrainId, "IfcRelVoidsElement")
            .Where(o => o.Class == "IfcEarthworksCut" && !Ditches.Is(o));

    // The ditches among this terrain's voids.
    public static IEnumerable<Entity> DitchesOf(IModelView m, string terrainId)
        => m.RelatedOf(terrainId, "IfcRelVoidsElement").Where(Ditches.Is);

    // The pavements among this terrain's voids; they are dug into its ground like ditches.
    public static IEnumerable<Entity> PathsOf(IModelView m, string terrainId)
        => m.RelatedOf(terrainId, "IfcRelVoidsElement").Where(o => o.Class == "IfcPavement");

    public static Entity? TerrainOf(IModelView m, string padId)
        => m.RelatingOf(padId, "IfcRelVoidsElement");

    public static IReadOnlyList<Vec2> Contour(Entity e, string key = "contour") => PointLists.Xy(e.Attrs[key]);

    public static IReadOnlyList<Vec2> Spots(Entity e) => Contour(e, "spots");

    public static JsonArray ContourJson(IEnumerable<Vec2> pts)
        => new([.. pts.Select(p => new JsonArray(p.X, p.Y))]);

    // A platform's outline, with its arcs widened into points when it has any; without arcs it is only checked.
    public static (IReadOnlyList<Vec2> Outline, double[]? Rises) OutlineArg(JsonObject a, double[]? was, string what = "A platform")
    {
        IReadOnlyList<Vec2> outline = Args.Points(a);
        // Null when the outline carries no arcs. The outline is then only cleaned and checked.
        double[]? rises = ArcOutline.RisesArg(a["arcs"], outline.Count, was);
        if (rises is null)
            return (CheckOutline(outline, what), null);

        (var built, rises) = ArcOutline.Check(outline, rises, what);
        return (built, rises);
    }

    public static IReadOnlyList<Vec2> CheckOutline(IReadOnlyList<Vec2> pts, string what = "A platform")
    {
        List<Vec2> kept = [];
        foreach (Vec2 p in pts)
        {
            // Consecutive points within 1e-6 of each other count as one point.
            if (kept.Count != 0 && (p - kept[^1]).Length <= 1e-6) continue;
            kept.Add(p);
        }

        // A repeated first point at the end would be a zero-length top edge.
        if (kept.Count > 1 && (kept[0] - kept[^1]).Length <= 1e-6) kept.RemoveAt(kept.Count - 1);

        if (kept.Count < 3 || Math.Abs(Polygon2.SignedArea(kept)) < 1e-6)
            throw new CommandException($"{what} needs an outline that encloses an area.");

        // Every outline leaves here counter-clockwise, whatever order it was given in.
        return [.. Polygon2.EnsureCcw(kept)];
    }

    // A closed solid: the surface itself on top, a vertical wall round its boundary down to a plane at
    // 'baseZ', and a base fanned out from the middle of the boundary.
    public static Solid? Body(Terrain t, double baseZ)
    {
        Tin tin = t.Tin;
        if (tin.Triangles.Count == 0) return null;

        List<Vec3> pts = [.. tin.Points];
        List<(int, int, int)> tris = [.. tin.Triangles];
        List<(int, int)> boundary = t.Boundary();

        // Walk the boundary into a ring so the side wall can be built from it.
        Dictionary<int, int> next = boundary
            .GroupBy(e => e.Item1)
            .ToDictionary(g => g.Key, g => g.First().Item2);

        List<int> ring = [];
        if (boundary.Count > 0)
        {
            int start = boundary[0].Item1;
            int at = start;
            // Stops at a dead end, on returning to the start, or after boundary.Count + 1 steps,
            // so a boundary that never closes cannot loop forever.
            do
            {
                ring.Add(at);
                at = next.GetValueOrDefault(at, -1);
            } while (at >= 0 && at != start && ring.Count <= boundary.Count);
        }

        var bottom = new Dictionary<int, int>();
        foreach (int i in ring)
        {
            bottom[i] = pts.Count;
            // Each ring point gets a copy straight below it at baseZ.
            pts.Add(pts[i] with { Z = baseZ });
        }

        for (int k = 0; k < ring.Count; k++)
        {
            int a = ring[k], b = ring[(k + 1) % ring.Count];
            // Two triangles per boundary edge make the vertical wall between the surface edge and
            // its copy at the base.
            tris.Add((a, bottom[a], b));
            tris.Add((b, bottom[a], bottom[b]));
        }

        int c = pts.Count;
        // The base fan's centre is the plain average of the ring points, set at baseZ.
        pts.Add(new(ring.Average(i => tin.Points[i].X), ring.Average(i => tin.Points[i].Y), baseZ));
        for (int k = 0; k < ring.Count; k++)
            tris.Add((c, bottom[ring[(k + 1) % ring.Count]], bottom[ring[k]]));

        return SolidFromMesh.Build(pts, tris, "terrain");
    }

    // The cut and fill worked out for each platform, ditch and path, kept against the geometry that was
    // built so the quantities can report them.
    static readonly ConditionalWeakTable<ElementGeometry, List<Earthwork>> Works = new();

    public static IReadOnlyList<Earthwork> EarthworksOf(ElementGeometry g) => Works.TryGetValue(g, out var w) ? w : [];

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices? services)
    {
        Terrain t = Of(e);
        if (t.Tin.Triangles.Count == 0)
            return new ElementGeometry([], null, null, ["The terrain needs at least three points that are not in a line."]);

        var (lo, _) = t.Bounds;
        // The base sits below the lowest point by "depth", default 2 and at least 0.1. With a low
        // point of 3 and no depth, the base is at 1.
        double baseZ = lo.Z - Math.Max(e.NumOrNull("depth") ?? 2, 0.1);
        Solid? body = Body(t, baseZ);
        if (body is null)
            return new ElementGeometry([], null, null, ["The terrain's surface could not be closed into a solid."]);

        List<string> notes = [];
        List<Earthwork> works = [];

        var pads = Pads(m, e.Id).Select(p => (p, Outline: ArcOutline.BuiltOf(p), Level: p.Num("elevation", 0),
                Holes: (IReadOnlyList<IReadOnlyList<Vec2>>)OutlineHoles.Built(p)))
            .Where(p => p.Outline.Count >= 3).ToList();
        if (pads.Count > 0)
        {
            if (services?.Get<ISolidBooleans>() is { } booleans)
            {
                // One above the highest point, so a cut prism always reaches through the top of
                // the surface.
                double topZ = t.Bounds.Max.Z + 1;
                foreach (var (pad, outline, level, holes) in pads)
                {
                    try
                    {
                        // What has to come out of the ground and what has to be fetched to bring it up to the
                        // platform. A pad over an uneven site needs both somewhere, never one against the other.
                        Solid? removed = level < topZ ? Prism.ExtrudeFootprint(outline, holes, level, topZ - level, "cut") : null;
                        Solid? added = level > baseZ
                            ? Prism.ExtrudeFootprint(outline, holes, baseZ, level - baseZ, "fill")
                            : null;

                        // Measured against the body as it stands before this pad changes it. Later
                        // pads see the changes of earlier ones.
                        double cut = removed is not null && booleans.Intersection(body, removed) is { } dug ? Measure.Volume(dug) : 0;
                        // The whole of the added prism minus the part of it the ground already fills.
                        double fill = 0;
                        if (added is not null)
                        {
                            double over = booleans.Intersection(body, added) is { } ground ? Measure.Volume(ground) : 0;
                            // For example, a prism of 100 with 60 of ground already inside it
                            // gives a fill of 40. Fill is never negative.
                            fill = Math.Max(0, Measure.Volume(added) - over);
                        }

                        // When the boolean call returns null, the body from before that step is
                        // kept.
                        if (removed is not null) body = booleans.Difference(body, [removed], "terrain") ?? body;
                        // A fill too small to matter is not unioned, which spares a boolean call.
                        if (added is not null && fill > 1e-9) body = booleans.Union([body, added], "terrain") ?? body;
                        works.Add(new(pad.Id, cut, fill));
                    }
                    catch (InvalidOperationException x)
                    {
                        notes.Add($"{pad.Name}: could not be levelled ({x.Message}).");
                    }
                }
            }
            else notes.Add("Platforms need the boolean library (manifold), missing here.");
        }

        // Ditches and paths are dug into the ground: their cutters are taken out of the surface, and what they
        // remove is their cut.
        var cutters = DitchesOf(m, e.Id).Select(d => (d, Cutters: Ditches.Cutters(d, t, m)))
            .Concat(PathsOf(m, e.Id).Select(pth => (pth, Cutters: Paths.GroundCutters(m, pth))))
            .Where(x => x.Cutters.Count > 0).ToList();

        if (cutters.Count > 0)
        {
            if (services?.Get<ISolidBooleans>() is { } booleans)
            {
                foreach (var (d, cutter) in cutters)
                {
                    try
                    {
                        // The volume is taken from each cutter against the body before any of this
                        // element's cutters are removed.
                        double cut = 0;
                        foreach (var c in cutter)
                            if (booleans.Intersection(body, c) is { } v) cut += Measure.Volume(v);

                        body = booleans.Difference(body, cutter, "terrain") ?? body;
                        // Ditches and paths only ever cut, so their fill is 0.
                        works.Add(new(d.Id, cut, 0));
                    }
                    catch (InvalidOperationException x)
                    {
                        notes.Add($"{d.Name}: could not be cut into the ground ({x.Message}).");
                    }
                }
            }
            else notes.Add("Ditches and paths need the boolean library (manifold), missing here.");
        }

        string? finish = e.Str("material");
        // A material that resolves to the default grey is drawn in the terrain's own colour
        // instead.
        List<GeometryPart> parts = [new("Ground", Materials.ColorOf(m, finish) == "#c9ced6" ? Color : Materials.ColorOf(m, finish), body, finish, "ground")];

        // An analysis overlay, when one is chosen.
        if (e.Str("analysis") is { } analysis and not "none")
        {
            Analysis.Result? result = Analysis.Of(m, e, analysis);
            if (result is not null) parts.AddRange(Analysis.Overlay(result));
        }

        // Only pads with an outline of three or more points reach the plan.
        var plan = Plan(e, t, [.. pads.Select(p => (p.Outline, p.Level, p.Holes))], [.. DitchesOf(m, e.Id)]);
        ElementGeometry geometry = new(parts, plan, null, notes.Count > 0 ? notes : null);
        // Keyed by this geometry instance, so the quantities built from it find the same
        // earthworks.
        Works.AddOrUpdate(geometry, works);
        return geometry;
    }

    // The contours at each level, the terrain's edge, the platforms' outlines and the ditches' own lines.
    static List<PlanItem> Plan(Entity e, Terrain t,
        List<(IReadOnlyList<Vec2> Outline, double Level, IReadOnlyList<IReadOnlyList<Vec2>> Holes)> pads,
        List<Entity> ditches)
    {
        List<PlanItem> items = [];
        // An interval of 0 or less turns contours off altogether.
        double interval = e.NumOrNull("interval") ?? 0.5;
        // Rounded to a whole count, never below 1.
        int majorEvery = Math.Max(1, (int)Math.Round(e.NumOrNull("majorEvery") ?? 5));
        if (interval > 0)
        {
            // A mistyped interval could ask for millions of levels; the plan does not need them.
            if ((t.Bounds.Max.Z - t.Bounds.Min.Z) / interval <= 2000)
                foreach (double level in t.Levels(interval))
                {
                    // A level is major when it is a whole multiple of interval × majorEvery. With
                    // 0.5 and 5, 2.5 and 5.0 are major and 3.0 is not.
                    bool major = Math.Abs(level / interval / majorEvery - Math.Round(level / interval / majorEvery)) < 1e-6;
                    foreach (var chain in Chain([.. t.Contour(level)
                        .SelectMany(s => Outside(s.A, s.B, pads.Select(x => (x.Outline, x.Holes))))]))
                        items.Add(new(major ? "contourMajor" : "contour", false, chain));
                }
        }

        // The surface's outer edge.
        foreach (var (a, b) in t.Boundary())
            items.Add(new("terrainEdge", false,
                [new(t.Tin.Points[a].X, t.Tin.Points[a].Y), new(t.Tin.Points[b].X, t.Tin.Points[b].Y)]));

        // Each platform's outline, and the edges of its holes, drawn heavy.
        foreach (var (outline, _, holes) in pads)
        {
            items.Add(new("heavy", true, outline));
            items.AddRange(holes.Select(h => new PlanItem("heavy", true, h)));
        }

        // Each ditch's own plan lines.
        foreach (Entity d in ditches) items.AddRange(Ditches.Plan(d));
        return items;
    }

    // Joins the unordered pieces of one level into chains, so each contour is drawn as one line rather than as
    // the pieces of the triangles it was cut out of.
    public static List<List<Vec2>> Chain(IReadOnlyList<(Vec2 A, Vec2 B)> segs)
    {
        // Endpoints are keyed by PlanKey, so ends shared by neighbouring triangles meet even when they
        // differ in the last digits.
        Dictionary<(long, long), List<int>> at = [];
        for (int i = 0; i < segs.Count; i++)
            foreach (Vec2 p in new[] { segs[i].A, segs[i].B })
                (at.TryGetValue(PlanKey(p), out var l) ? l : at[PlanKey(p)] = []).Add(i);

        bool[] used = new bool[segs.Count];
        List<List<Vec2>> chains = [];
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            List<Vec2> chain = [segs[i].A, segs[i].B];

            int? Next(Vec2 p)
            {
                if (!at.TryGetValue(PlanKey(p), out var l)) return null;
                int j = l.FirstOrDefault(k => !used[k], -1);
                return j < 0 ? null : j;
            }

            // The chain is grown from its tail, reversed, and grown from the other end. The second
            // reversal restores the first segment's direction.
            for (int pass = 0; pass < 2; pass++)
            {
                int? j;
                while ((j = Next(chain[^1])) is int n)
                {
                    used[n] = true;
                    var s = segs[n];
                    // The next segment shares the chain's last point, so its other end is the one
                    // appended.
                    chain.Add(PlanKey(s.A) == PlanKey(chain[^1]) ? s.B : s.A);
                }

                chain.Reverse();
            }

            chains.Add(chain);
        }

        return chains;
    }

    // The parts of one segment that lie outside every solid platform's footprint, so the contour is drawn
    // only where the land is untouched.
    static IEnumerable<(Vec2 A, Vec2 B)> Outside(Vec2 a, Vec2 b,
        IEnumerable<(IReadOnlyList<Vec2> Outline, IReadOnlyList<IReadOnlyList<Vec2>> Holes)> pads)
    {
        // Holes participate, not just the outline: a segment across a courtyard is over ground that was not
        // taken away.
        var areas = pads.ToList();
        var edges = areas.SelectMany(x => x.Holes.Prepend(x.Outline)).ToList();
        // Without platforms, the segment passes through whole.
        if (edges.Count == 0) { yield return (a, b); yield break; }

        List<double> ts = [0, 1];
        Vec2 d = b - a;
        foreach (var ring in edges)
            for (int i = 0; i < ring.Count; i++)
            {
                Vec2 p = ring[i], e = ring[(i + 1) % ring.Count] - p;
                double den = Vec2.Cross(d, e);
                if (Math.Abs(den) < 1e-15) continue;
                double u = Vec2.Cross(p - a, e) / den, v = Vec2.Cross(p - a, d) / den;
                // Only crossings strictly inside the segment are added. Its own ends are already
                // in the list as 0 and 1.
                if (u > 0 && u < 1 && v >= 0 && v <= 1) ts.Add(u);
            }

        ts.Sort();
        for (int i = 0; i + 1 < ts.Count; i++)
        {
            // Split points that coincide would give a zero-length piece.
            if (ts[i + 1] - ts[i] < 1e-12) continue;
            Vec2 mid = a + (d * ((ts[i] + ts[i + 1]) / 2));
            // One midpoint decides a whole piece, since the piece crosses no platform edge. It is
            // dropped when inside an outline but in none of that outline's holes.
            if (areas.Any(x => Polygon2.Contains(x.Outline, mid)
                && !x.Holes.Any(h => Polygon2.Contains(h, mid)))) continue;
            yield return (a + (d * ts[i]), a + (d * ts[i + 1]));
        }
    }

    public sealed record Earthwork(string Pad, double Cut, double Fill);

    /// <summary>
    /// Micro-units: 1.2345674 becomes 1234567, so points within about 5e-7 share a key.
    /// </summary>
    internal static (long, long) PlanKey(Vec2 p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g is null || g.Parts.Count == 0) yield break;

        Terrain t = Of(e);
        Tin tin = t.Tin;
        double areaSum = 0, surfaceSum = 0;
        foreach (var (i, j, k) in tin.Triangles)
        {
            Vec3 p = tin.Points[i], q = tin.Points[j], r = tin.Points[k];
            // Half the plan cross product gives the area projected onto the ground.
            areaSum += Math.Abs((q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X)) / 2;
            // The true sloped area, never less than the plan area of the same triangle.
            surfaceSum += Vec3.Cross(q - p, r - p).Length / 2;
        }

        // Empty unless this geometry was built by Geometry above.
        IReadOnlyList<Earthwork> works = EarthworksOf(g);

        // The terrain's areas, its range of heights, the earthworks' totals and, where a parcel is drawn, the
        // parcel's area and boundary length.
        const string standard = "Zensaren_TerrainQuantities";
        List<Quantity> items = [];
        items.Add(new("PlanArea", areaSum, "AREA", "Plan area"));
        items.Add(new("SurfaceArea", surfaceSum, "AREA", "Surface area"));
        items.Add(new("MinElevation", t.Bounds.Min.Z, "LENGTH", "Lowest point"));
        items.Add(new("MaxElevation", t.Bounds.Max.Z, "LENGTH", "Highest point"));
        items.Add(new("CutVolume", works.Sum(w => w.Cut), "VOLUME", "Cut"));
        items.Add(new("FillVolume", works.Sum(w => w.Fill), "VOLUME", "Fill"));
        // The parcel figures appear only when the parcel has at least three points.
        items.AddRange(Contour(e, "parcel") is { Count: >= 3 } ?
            [new("ParcelArea", ArcOutline.AreaOf(e, "parcel", ParcelArcs), "AREA", "Parcel"),
             new("ParcelPerimeter", ArcOutline.PerimeterOf(e, "parcel", ParcelArcs), "LENGTH", "Parcel boundary")] : []);
        yield return new(standard, [.. items]);

        // One set for each platform, ditch or path, keyed by its id.
        foreach (Earthwork w in works)
            yield return new("Zensaren_EarthworkQuantities",
                [new("CutVolume", w.Cut, "VOLUME", "Cut"), new("FillVolume", w.Fill, "VOLUME", "Fill")],
                $"pad:{w.Pad}", m.Get(w.Pad)?.Name ?? "Earthwork");
    }
}
