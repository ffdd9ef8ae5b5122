using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static class Slabs
{
    public static readonly IReadOnlyList<LayerSpec> DefaultLayers = new List<LayerSpec>
    {
        new("Floor finish", 0.020, false),
        new("Screed", 0.050, false),
        new("Reinforced concrete", 0.150, true)
    };

    /// <summary>The slab's outline, CCW.</summary>
    public static IReadOnlyList<Vec2> Corners(Entity slab)
    {
        var contour = slab.Attrs["contour"] as JsonArray;
        if (contour == null) return new List<Vec2>();
        return contour.OfType<JsonArray>().Where(p => p.Count >= 2)
            .Select(p => new Vec2(Json.Number(p[0]) ?? 0, Json.Number(p[1]) ?? 0)).ToList();
    }
    public static double[] Rises(Entity e) =>
        e.Attrs["arcs"] is JsonArray a ? ArcOutline.Rises(a, Corners(e).Count)?.ToArray() : null;

    public static IReadOnlyList<Vec2> Contour(Entity slab)
    {
        var corners = Corners(slab);
        var ellipses = Ellipses(slab);
        if (ellipses != null) return ArcOutline.Points(corners, Rises(slab), ellipses: ellipses);
        // Rises are read only when arcs are stored; with neither arcs nor ellipses the contour is
        // the stored corners.
        var rises = slab.Attrs["arcs"] is JsonArray ? ArcOutline.Rises(slab.Attrs["arcs"], corners.Count) : null;
        return rises == null ? corners : ArcOutline.Points(corners, rises);
    }

    /// <summary>The floor's elliptical edges as recorded, or null when it has none.</summary>
    public static EllipseEdge[] Ellipses(Entity e) =>
        e.Attrs["ellipses"] is JsonArray ? EllipseEdge.Of(e, "contour") : null;

    public static double Area(Entity e) => Math.Abs(ArcOutline.SignedArea(Corners(e), Rises(e), Ellipses(e)));
    public static double Perimeter(Entity e) => ArcOutline.Perimeter(Corners(e), Rises(e), Ellipses(e));

    /// <summary>The floor's outline with its arcs and ellipses drawn out, and its extents moved onto
    /// the drawn segments; which corner edge each segment came from goes into
    /// <paramref name="edgeOf"/>. A floor with neither arcs nor ellipses is its own corners.</summary>
    public static (IReadOnlyList<Vec2> Outline, IReadOnlyList<LayerExtents.Extent> Extents) Built(
        Entity slab, IReadOnlyList<LayerExtents.Extent> extents, List<int> edgeOf = null)
    {
        var corners = Corners(slab);
        var rises = Rises(slab);
        var ellipses = Ellipses(slab);
        if (rises == null && ellipses == null)
        {
            // Without arcs or ellipses each corner edge is its own single segment, so edge i maps
            // to segment i.
            edgeOf?.AddRange(Enumerable.Range(0, corners.Count));
            return (corners, extents);
        }
        var map = edgeOf ?? new List<int>();
        var points = ArcOutline.Points(corners, rises, map, ellipses: ellipses);
        var built = new List<LayerExtents.Extent>();
        foreach (var x in extents)
        {
            // An extent on an edge applies to every segment that edge became.
            if (x.Edge == "edge" && x.Index is { } e)
            {
                for (int i = 0; i < map.Count; i++)
                    if (map[i] == e) built.Add(x with { Index = i });
                continue;
            }
            built.Add(x);
        }
        return (points, built);
    }
    public static JsonArray ContourJson(IEnumerable<Vec2> pts) =>
        new(pts.Select(p => new JsonArray { (JsonNode)p.X, p.Y }).ToArray());
    /// <summary>Writes the corners as the contour and the rises as the arcs.</summary>
    public static void SetOutline(JsonObject attrs, IReadOnlyList<Vec2> corners, IReadOnlyList<double> rises)
    {
        attrs["contour"] = ContourJson(corners);
        ArcOutline.Write(attrs, rises);
    }

    /// <summary>Writes the ellipses an edit gave, and clears the rise of every edge that became
    /// elliptical.</summary>
    public static void SetEllipses(JsonObject attrs, JsonObject a, Entity was)
    {
        var corners = Args.StoredPoints(attrs["contour"]);
        var el = EllipseEdge.Arg(a, corners, was);
        EllipseEdge.Write(attrs, el);
        // When the edit leaves no ellipses the stored rises are not touched.
        var rises = el == null ? null : ArcOutline.Rises(attrs["arcs"], corners.Count);
        if (rises != null)
            ArcOutline.Write(attrs, rises.Select((x, i) => el[i] != null ? 0 : x).ToList());
    }
    /// <summary>The outline and rises an edit gave: arcs it gives are used; without them the rises
    /// the floor already had are kept while they still match the number of corners.</summary>
    public static (List<Vec2> Outline, double[] Rises) OutlineArg(
        JsonNode arcs, IReadOnlyList<Vec2> points, Entity was = null, string what = "A floor")
    {
        // Given arcs are read in order, a missing or non-numeric one taken as 0; the old floor's
        // rises are reused only when their count equals the new corner count, otherwise the
        // outline has no arcs.
        double[] rises = arcs is JsonArray js
            ? js.Select(x => Json.Number(x) ?? 0).ToArray()
            : was != null && Rises(was) is { } w && w.Length == points.Count ? w : null;
        // Without arcs a floor is checked as a plain polygon; anything else goes through the arc check under its own name.
        if (rises == null)
            return (what == "A floor"
                ? CheckContour(points).ToList()
                : ArcOutline.Check(points, null, what).Built.ToList(), null);
        return ArcOutline.Check(points, rises, what);
    }

    /// <summary>Drops repeated corners and a closing one, checks that the outline encloses something,
    /// and turns it counter-clockwise.</summary>
    public static IReadOnlyList<Vec2> CheckContour(IReadOnlyList<Vec2> pts)
    {
        var c = new List<Vec2>();
        foreach (var p in pts)
            if (c.Count == 0 || (p - c[^1]).Length > 1e-6) c.Add(p);
        if (c.Count > 1 && (c[0] - c[^1]).Length <= 1e-6) c.RemoveAt(c.Count - 1);
        if (c.Count < 3) throw new CommandException("A floor needs at least three corners.");
        if (Math.Abs(Polygon2.SignedArea(c)) < 1e-6) throw new CommandException("The floor's outline encloses nothing.");
        return Polygon2.EnsureCcw(c).ToList();
    }

    /// <summary>Which type a floor is made of when nothing says otherwise: the first one the model
    /// has, a default composition of its own when it has none.</summary>
    public static Entity EnsureDefaultType(IEdit edit)
    {
        return edit.Model.OfClass("IfcSlabType").FirstOrDefault()
            ?? CreateType(edit, null, DefaultLayers);
    }

    public static Entity CreateType(IEdit edit, string name, IReadOnlyList<LayerSpec> layers)
    {
        LayerSets.Validate(layers, "A floor type");
        // The core layer names the type; without a core the thickest layer does, the first of
        // equal ones.
        var core = layers.FirstOrDefault(l => l.Core) ?? layers.MaxBy(l => l.Thickness);
        string typeName = string.IsNullOrWhiteSpace(name)
            ? core.Material + " floor " + LayerSets.Millimetres(layers.Sum(l => l.Thickness))
            : name.Trim();
        var t = new Entity(edit.NewId(), "IfcSlabType", typeName, new JsonObject(), "FLOOR");
        edit.Add(t);
        LayerSets.Attach(edit, t, layers);
        return t;
    }

    public static void UpdateType(IEdit edit, Entity type, string name, IReadOnlyList<LayerSpec> layers)
    {
        if (name != null)
        {
            if (name.Trim().Length == 0) throw new CommandException("A type's name cannot be empty.");
            edit.Replace(type.With(name: name.Trim()));
        }
        if (layers == null) return;
        LayerSets.Validate(layers, "A floor type");
        // The type is read again from the model, as its name may just have been replaced.
        LayerSets.Rewrite(edit, edit.Model.Get(type.Id), layers);
        // A floor's materials depend on its type's layers, so a change of them relays out every
        // floor the type applies to.
        foreach (var slab in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(s => s.Class == "IfcSlab").ToList())
            LayOut(edit, slab, type);
    }

    /// <summary>Lays the type's layer set out on the floor along AXIS3, from an offset of zero.</summary>
    private static void LayOut(IEdit edit, Entity slab, Entity type) =>
        LayerSets.LayOut(edit, slab, type, "AXIS3", (_, _) => 0, true);

    /// <summary>Gives a floor a type and lays the type's layers out on it.</summary>
    public static void SetType(IEdit edit, Entity slab, Entity type)
    {
        edit.AddRelation(new Relation(edit.NewId(), "IfcRelDefinesByType", type.Id, new[] { slab.Id }));
        LayOut(edit, slab, type);
    }

    public static Entity Add(IEdit edit, string storeyId, IReadOnlyList<Vec2> contour, double offset,
        Entity type, IReadOnlyList<double> rises = null)
    {
        List<Vec2> c;
        double[] r;
        if (rises == null)
        {
            c = CheckContour(contour).ToList();
            r = null;
        }
        else
            (c, r) = ArcOutline.Check(contour, rises, "A floor");
        type = type ?? EnsureDefaultType(edit);
        var attrs = new JsonObject { ["offset"] = offset };
        SetOutline(attrs, c, r);
        var slab = new Entity(edit.NewId(), "IfcSlab", type.Name, attrs, "FLOOR");
        edit.Add(slab);
        Spatial.Contain(edit, storeyId, slab.Id);
        SetType(edit, slab, type);
        return slab;
    }

    /// <summary>One floor's layers, bottom to top: from, to, material, name, index. Without a set a
    /// floor is one unnamed slab of its thickness.</summary>
    public static IReadOnlyList<(double From, double To, string Material, string Name, int Index)> Section(IModelView m, Entity slab)
    {
        if (LayerSets.BandsOf(m, slab.Id) is { } bands)
            return bands.Select(b => (b.From, b.To, b.Material, b.Name, b.Index)).ToList();
        // Without a layer set the body is a single band from minus the stored thickness, 0.2 when
        // none, up to 0.
        return new[] { (-(slab.NumOrNull("thickness") ?? 0.2), 0.0, null as string, slab.Name, 0) };
    }

    /// <summary>A floor's body: one part per non-empty layer, its edges pulled back where extents
    /// shorten them, with openings, wall extensions and extent pieces applied.</summary>
    public static ElementGeometry Geometry(Entity slab, IModelView m, IServices services = null)
    {
        // Edge extents are remapped onto the drawn segments first, so every extent index below
        // refers to a segment of pts, not to a stored corner edge.
        var (pts, extents) = Built(slab, LayerExtents.Effective(slab, m), null);
        if (pts.Count < 3)
            return new ElementGeometry(Array.Empty<GeometryPart>(), null, null, new List<string> { "The floor has no outline." });
        double top = Top(m, slab);
        var parts = new List<GeometryPart>();
        var problems = new List<string>();
        var holes = OutlineHoles.Built(slab);
        // Layers come bottom to top with From and To at or below zero, so top + from is a layer's
        // underside; a set of 20, 50 and 150 mm under a top of 3.0 puts the concrete at 2.78 to
        // 2.93.
        foreach (var (from, to, mat, name, index) in Section(m, slab))
        {
            if (to - from <= 1e-9) continue;
            // Only shortening extents (Short keeps negative offsets) shape the layer part; extents
            // that push an edge outward come separately as pieces, so the part and its piece do
            // not overlap.
            var shortened = LayerExtents.SlabContour(pts, extents, index, Short);
            if (shortened == null)
                problems.Add(name + ": its edges moved as its extents say would leave no outline; built to the floor's.");
            var footprint = shortened ?? pts;
            if (Prism.ExtrudeFootprint(footprint, holes, top + from, to - from, name) is { } solid)
                parts.Add(new GeometryPart(name, Materials.ColorOf(m, mat), solid, mat, $"layer:{index}", null, null));
        }
        var openings = Holes(m, slab.Id).Select(h => h.Contour).ToList();

        // Where extents put an edge proud, the extra material comes as separate pieces.
        var pieces = ExtentPieces(slab, m, services, cuttingOnly: false);

        // Openings are cut from the layer parts and the extent pieces alike, through the floor's
        // whole depth, when a boolean service is at hand.
        if (openings.Count > 0 && (parts.Count > 0 || pieces.Count > 0) && (services?.Get<GeometryOptions>()?.CutOpenings ?? true))
        {
            if (services?.Get<ISolidBooleans>() is { } boolean)
            {
                var section = Section(m, slab);
                // The cutters reach 5 cm past the whole section on both sides, so coplanar faces
                // at the floor's top and underside cannot leave a skin behind; a floor from -0.22
                // to 0 under a top of 3.0 gets cutters from 2.73 to 3.05.
                double z0 = top + section.Min(b => b.From) - 0.05;
                double z1 = top + section.Max(b => b.To) + 0.05;
                var cutters = openings.Select(h => Prism.ExtrudeFootprint(h, z0, z1 - z0, "opening")).OfType<Solid>().ToList();
                parts = parts.Select(p =>
                {
                    // A part the difference returns null for is dropped entirely rather than kept
                    // uncut.
                    var s = boolean.Difference(p.Solid, cutters, p.Solid.Tag);
                    return s == null ? null : p with { Solid = s };
                }).OfType<GeometryPart>().ToList();
                pieces = pieces.Select(p =>
                {
                    var s = boolean.Difference(p.Solid, cutters, p.Solid.Tag);
                    return s == null ? null : p with { Solid = s };
                }).OfType<LayerExtents.Piece>().ToList();
            }
            else
                problems.Add("Openings in floors need the boolean library (manifold), missing here.");
        }

        // Cut priorities are applied after openings and before wall extensions, so they work on
        // the opened parts.
        parts = CutPriorities.Apply(slab, m, services, parts, problems);
        // Wall layers that extend into this floor are taken out of the parts they overlap in height.
        var taken = WallExtensions(slab, m, services);
        if (taken != null && taken.Count > 0 && (services?.Get<ISolidBooleans>() is { } cut))
            parts = parts.Select(p =>
            {
                var bounds = Measure.Bounds(p.Solid);
                // A wall solid only cuts the parts it overlaps in height by more than 1e-6, which
                // keeps one touching a layer at a face from cutting it.
                var cutters = taken.Where(x => bounds is { } pb && Measure.Bounds(x) is { } xb
                    && xb.Low.Z < pb.High.Z - 1e-6 && xb.High.Z > pb.Low.Z + 1e-6).ToList();
                if (cutters.Count == 0) return p;
                try
                {
                    var s = cut.Difference(p.Solid, cutters, p.Solid.Tag);
                    // A part left with no volume after the wall layers are taken out is dropped; a
                    // failed difference keeps the part uncut and records the failure as a problem.
                    return s == null || Measure.Volume(s) <= 1e-9 ? null : p with { Solid = s };
                }
                catch (InvalidOperationException e)
                {
                    problems.Add(p.Name + ": a wall's layer could not be taken out of it (" + e.Message + ").");
                    return p;
                }
            }).OfType<GeometryPart>().ToList();

        // Extent pieces are joined to the layer parts.
        foreach (var p in pieces)
            LayerExtents.AddJoined(parts, new GeometryPart(p.Name, Materials.ColorOf(m, p.Material), p.Solid, p.Material, p.Key, null, null), services?.Get<ISolidBooleans>());

        parts = LayerExtents.CutBy(slab, m, services, parts, problems);

        // The plan draws each distinct layer outline once, then the openings and the outline's holes.
        var sections = new List<IReadOnlyList<Vec2>>();
        foreach (var (from, to, mat, name, index) in Section(m, slab))
        {
            if (to - from <= 1e-9) continue;
            // The plan uses each layer's full offsets, shortening and extending alike, unlike the
            // body, and falls back to the floor's outline when a layer's would vanish.
            var band = LayerExtents.SlabContour(pts, extents, index, x => x.Offset) ?? pts;
            // Layers whose plan outlines agree within 1e-9 point for point are drawn once; Same
            // compares in order, so the same ring starting at another corner counts as distinct.
            if (!sections.Any(o => Same(o, band))) sections.Add(band);
        }
        // A floor whose layers all have no thickness still draws its outline.
        if (sections.Count == 0) sections.Add(pts);
        var layers = sections.Select(c => new PlanItem("outline", true, c, 0, 2)).ToList();
        layers.AddRange(openings.Concat(holes).Select(h => new PlanItem("outline", true, h, 0, 2)));
        var built = new ElementGeometry(parts, layers, [.. pts.Select(p => new Vec3(p.X, p.Y, top))], problems.Count > 0 ? problems : null);

        var beamed = BeamBlock.Of(m, slab);
        return beamed == null ? built : BeamBlock.Apply(slab, built, m, services, beamed);
    }

    private static double Short(LayerExtents.Extent x) => Math.Min(0, x.Offset);

    private static bool Same(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b) =>
        a.Count == b.Count && a.Zip(b).All(p => (p.First - p.Second).Length < 1e-9);

    /// <summary>Where layer extents put an edge proud: per layer, the ring between its shortened
    /// outline and its extended one. Nothing without such an extent or without the boolean
    /// library.</summary>
    public static List<LayerExtents.Piece> ExtentPieces(Entity slab, IModelView m, IServices services,
        bool cuttingOnly, Func<LayerExtents.Extent, bool> which = null)
    {
        bool InPlay(LayerExtents.Extent x) =>
            x.Offset > 1e-9 && (!cuttingOnly || x.Cuts && (which?.Invoke(x) ?? true));

        var pieces = new List<LayerExtents.Piece>();
        var (pts, extents) = Built(slab, LayerExtents.Effective(slab, m), null);
        if (!extents.Any(InPlay) || services?.Get<Zensaren.Geometry.ISolidBooleans>() is not { } boolean) return pieces;
        if (pts.Count < 3) return pieces;
        double top = Top(m, slab);
        foreach (var (from, to, mat, name, index) in Section(m, slab))
        {
            if (to - from <= 1e-9) continue;
            // Layers that no extent in play reaches are skipped before any solid is built.
            if (LayerExtents.SlabDistances(extents, index, pts.Count, x => InPlay(x) ? x.Offset : 0) == null) continue; // nothing in this layer run
            // The outer ring extends the edges in play and still shortens the others, so a layer
            // both shortened and extended gets the whole gap between the two outlines.
            var outer = LayerExtents.SlabContour(pts, extents, index, x => InPlay(x) ? x.Offset : Short(x));
            if (outer == null) continue;
            var inner = LayerExtents.SlabContour(pts, extents, index, Short) ?? pts;
            if (Prism.ExtrudeFootprint(outer, top + from, to - from, name) is not { } solid) continue;
            Solid p;
            // The inner prism runs 1 mm past the layer above and below so the difference leaves no
            // skin at the layer's faces.
            if (Prism.ExtrudeFootprint(inner, top + from - 1e-3, to - from + 2e-3, name) is { } hole)
                try { p = boolean.Difference(solid, new[] { hole }, solid.Tag); } catch (InvalidOperationException) { p = null; }
            else
                p = solid;
            // A piece is marked core from its band in the layer set; a floor without a set has no
            // core pieces.
            if (p != null && Measure.Volume(p) > 1e-9)
                pieces.Add(new LayerExtents.Piece(p, mat, name, $"layer:{index}",
                    LayerSets.BandsOf(m, slab.Id)?.Any(b => b.Index == index && b.Core) == true,
                    top + from, top + to));
        }
        return pieces;
    }

    /// <summary>The solids of the wall layers that extend into this floor, from walls whose types have
    /// such layers and which stand near the floor.</summary>
    private static List<Zensaren.Geometry.Solid> WallExtensions(Entity slab, IModelView m, IServices services)
    {
        var taken = new List<Zensaren.Geometry.Solid>();
        var types = m.OfClass("IfcWallType")
            .Where(t => LayerSets.LayersOf(m, t.Id).Any(l => l.ExtendDown == true || l.ExtendUp == true)).ToList();
        if (types.Count == 0) return taken;
        var contour = Contour(slab);
        // The floor's bounds are widened by 1 on each side so walls standing just past its outline
        // are still checked.
        var (x0, y0, x1, y1) = (contour.Min(p => p.X) - 1, contour.Min(p => p.Y) - 1,
            contour.Max(p => p.X) + 1, contour.Max(p => p.Y) + 1);
        foreach (var type in types)
            foreach (var wall in m.RelatedOf(type.Id, "IfcRelDefinesByType").Where(w => w.Class == "IfcWall"))
            {
                var (a, b) = (Walls.Start(wall), Walls.End(wall));
                // A wall is skipped only when its axis lies wholly outside the widened bounds;
                // walls that pass still contribute only extensions recorded for this floor.
                if (Math.Max(a.X, b.X) < x0 || Math.Min(a.X, b.X) > x1 || Math.Max(a.Y, b.Y) < y0 || Math.Min(a.Y, b.Y) > y1) continue;
                // Only the wall's extensions into this floor.
                taken.AddRange(Walls.Extensions(wall, m, services).Where(x => x.Slab == slab.Id).Select(x => x.Solid));
            }
        return taken;
    }

    /// <summary>An opening's cutting solid: its outline swept through all the floor's layers, with
    /// 5 cm to spare above and below. Nothing without an outline.</summary>
    public static Zensaren.Geometry.Solid OpeningSolid(IModelView m, Entity slab, Entity opening)
    {
        var pts = HoleContour(m, opening);
        var section = Section(m, slab);
        if (pts.Count < 3 || section.Count == 0) return null;
        double top = Top(m, slab);
        double z0 = top + section.Min(b => b.From) - 0.05;
        double z1 = top + section.Max(b => b.To) + 0.05;
        return Prism.ExtrudeFootprint(pts, z0, z1 - z0, "opening");
    }

    /// <summary>An element's holes: each opening with its footprint. An opening whose outline could
    /// not be read draws nothing.</summary>
    public static IEnumerable<(Entity Opening, IReadOnlyList<Vec2> Contour)> Holes(IModelView m, string slabId) =>
        m.RelatedOf(slabId, "IfcRelVoidsElement").Where(o => o.Class == "IfcOpeningElement")
            .Select(o => (o, HoleContour(m, o))).Where(h => h.Item2.Count >= 3);

    public static IReadOnlyList<Vec2> HoleContour(IModelView m, Entity opening)
    {
        // A hole cut for a stair or a ramp takes its outline from the stair.
        if (opening.Str("stairId") is { } stairId
            && m.Get(stairId) is { Class: "IfcStair" or "IfcRamp" } stair)
            return Stairs.StairBuilder.OpeningContour(m, stair) ?? Array.Empty<Vec2>();
        return Contour(opening);
    }

    /// <summary>Adds an opening of the given outline to a floor; <paramref name="rises"/> are the
    /// bulges of its edges.</summary>
    public static Entity AddOpening(IEdit edit, Entity slab, IReadOnlyList<Vec2> contour,
        IReadOnlyList<double> rises = null)
    {
        List<Vec2> c;
        double[] r;
        if (rises == null)
        {
            c = CheckContour(contour).ToList();
            r = null;
        }
        else
            (c, r) = ArcOutline.Check(contour, rises, "An opening");
        var attrs = new JsonObject();
        SetOutline(attrs, c, r);
        var o = new Entity(edit.NewId(), "IfcOpeningElement", "Floor opening", attrs, "OPENING");
        edit.Add(o);
        edit.AddRelation(new Relation(edit.NewId(), "IfcRelVoidsElement", slab.Id, new[] { o.Id }));
        return o;
    }

    /// <summary>
    /// The top is the storey's elevation plus the floor's offset, 0 when it has none; layers hang
    /// below it.
    /// </summary>
    public static double Top(IModelView m, Entity slab) => Spatial.Elevation(m, slab) + slab.Num("offset", 0);

    /// <summary>The floor's outline, with its own holes, swept through all its layers.</summary>
    public static Solid Envelope(Entity slab, IModelView m)
    {
        var c = Contour(slab);
        if (c.Count < 3) return null;
        var section = Section(m, slab);
        // The envelope takes the floor's contour with its arcs and ellipses but leaves out
        // openings and extents.
        double top = Top(m, slab), bottom = section.Min(b => b.From);
        return Prism.ExtrudeFootprint(c, OutlineHoles.Built(slab), top + bottom,
            section.Max(b => b.To) - bottom, "slab");
    }

    /// <summary>The area of a layer without thickness: that of the nearest layer with thickness on
    /// the way to the core, or null without a core.</summary>
    private static double? ZeroLayerArea(IModelView m, Entity slab, ElementGeometry g,
        IReadOnlyList<(double From, double To, string Material, string Name, int Index)> section, int i)
    {
        if (LayerSets.BandsOf(m, slab.Id)?.FirstOrDefault(b => b.Core) is not { Core: true } core) return null;
        // The search walks from layer i toward the core: upward for layers below it, downward for
        // layers above it.
        int anchor = core.Index, step = i < anchor ? 1 : -1;
        for (int k = i + step; k >= 0 && k < section.Count; k += step)
        {
            var band = section[k];
            if (band.To - band.From <= 1e-9) continue;
            double volume = g.Parts.Where(p => p.Key == $"layer:{band.Index}").Sum(p => Measure.Volume(p.Solid));
            // The first layer with thickness on the way decides; its area is its volume over its
            // thickness, and null if it built nothing, without looking further.
            return volume > 0 ? volume / (band.To - band.From) : null;
        }
        return null;
    }

    public static IEnumerable<QuantitySet> Quantities(Entity slab, ElementGeometry g, IModelView m)
    {
        if (g == null || g.Parts.Count == 0) yield break;
        // Gross area is the outline with its arcs and ellipses less the outline's own holes;
        // openings are not subtracted here.
        double area = Area(slab) - OutlineHoles.Area(slab);
        var section = Section(m, slab);
        // Width is the whole section's depth, so a 20, 50 and 150 mm set gives 0.22.
        double width = section.Max(b => b.To) - section.Min(b => b.From);
        // A framed floor reports the framing's own quantities first.
        if (BeamBlock.Of(m, slab) is { } framed)
            foreach (var set in BeamBlock.Quantities(framed, g, m, area * width))
                yield return set;
        double net = g.Parts.Sum(p => Measure.Volume(p.Solid));
        yield return new QuantitySet("Qto_SlabBaseQuantities", new[]
        {
            new Quantity("Width", width, "LENGTH"),
            new Quantity("Perimeter", Perimeter(slab), "LENGTH"),
            new Quantity("GrossArea", area, "AREA", "Gross area"),
            new Quantity("NetArea", width > 0 ? net / width : 0, "AREA", "Net area"),
            new Quantity("GrossVolume", area * width, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", net, "VOLUME", "Net volume")
        }, null, null, null);
        for (int i = 0; i < section.Count; i++)
        {
            var (sf, st, material, name, index) = section[i];
            if (st - sf <= 1e-9) // A layer without thickness still reports the area it covers.
            {
                if (ZeroLayerArea(m, slab, g, section, i) is { } za)
                    yield return new QuantitySet("Zensaren_SlabLayerQuantities", new[]
                    {
                        new Quantity("Width", 0, "LENGTH"),
                        new Quantity("NetArea", za, "AREA", "Net area"),
                        new Quantity("NetVolume", 0, "VOLUME", "Net volume")
                    }, $"layer:{index}", name, material);
                continue;
            }
            // Only the first part with the layer's key is measured; a layer whose part was removed
            // reports nothing.
            var part = g.Parts.FirstOrDefault(p => p.Key == $"layer:{index}");
            if (part == null) continue;
            double volume = Measure.Volume(part.Solid);
            yield return new QuantitySet("Zensaren_SlabLayerQuantities", new[]
            {
                new Quantity("Width", st - sf, "LENGTH"),
                new Quantity("NetArea", st - sf > 1e-9 ? volume / (st - sf) : 0, "AREA", "Net area"),
                new Quantity("NetVolume", volume, "VOLUME", "Net volume")
            }, $"layer:{index}", name, material);
        }
    }
}
