using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// A roof: a contour, a style and per-corner overrides, from which the
/// framing, the covering, the drainage, the openings and the take-off are
/// derived.
/// </summary>
public static class Roof
{

    /// <summary>
    /// Thicknesses of the roof's layers: the battens under the covering of a
    /// framed roof, and the deck of an unframed one. The covering's own
    /// thickness is the covering's.
    /// </summary>
    public const double Battens = 0.04, Deck = 0.16;

    /// <summary>A section written as "WxD" in centimetres or "WxD mm" in
    /// millimetres, in metres; the fallback where it does not parse.</summary>
    public static (double Thickness, double Depth) Section(string text, (double, double) fallback) =>
        Regex.Match(text ?? "", @"^(\d+)x(\d+)( mm)?$") is { Success: true } match
            && long.TryParse(match.Groups[1].Value, out var width) && long.TryParse(match.Groups[2].Value, out var depth)
            && width <= 100000 && depth <= 100000
            ? (width * (match.Groups[3].Success ? 0.001 : 0.01), depth * (match.Groups[3].Success ? 0.001 : 0.01))
            : fallback;

    /// <summary>The corners of the roof's contour.</summary>
    public static IReadOnlyList<Vec2> Contour(Entity roof) => Slabs.Corners(roof);

    /// <summary>
    /// Everything the roof is made from, resolved against the host storey: the
    /// contour, the rule on each edge and the plate level, which is the
    /// storey's elevation plus its height (3 m where unset) plus the roof's
    /// eave offset.
    /// </summary>
    public static Resolved? Resolve(Entity roof, IModelView m)
    {
        var contour = Contour(roof);
        if (contour.Count < 3) return null;
        var storey = Spatial.StoreyOf(m, roof.Id);
        // A missing storey counts as elevation 0 and height 3. For example, a storey at 6 m that
        // is 2.8 m tall, with an eave offset of 0.1, gives a plate at 8.9 m.
        double plateZ = (storey?.Num("elevation", 0) ?? 0) + (storey?.Num("height", 3) ?? 3) + roof.Num("eaveOffset");
        return new Resolved(roof, contour, Rules(roof, contour), plateZ);
    }

    /// <summary>
    /// The rule on each edge, in contour order: the shape's own guess where the
    /// edge was never touched, the corner's override where it was.
    /// </summary>
    public static List<EdgeRule> Rules(Entity roof, IReadOnlyList<Vec2> outline)
    {
        int n = outline.Count;
        string shape = roof.Str("shape") ?? "hip";
        double pitch = roof.NumOrNull("pitch") ?? 30, overhang = roof.NumOrNull("overhang") ?? 0.5,
            rake = roof.NumOrNull("gableOverhang") ?? 0.3;
        var kinds = Kinds(shape, outline, roof.Str("ridgeDirection") ?? "auto", (int)(roof.NumOrNull("lowEdge") ?? -1), roof.Bool("shedFlip"));
        var overrides = roof.Attrs["edges"] as JsonArray;
        return [.. Enumerable.Range(0, n).Select(i =>
        {
            // A missing or short "edges" array, or an entry that is not an object, leaves that
            // edge to the shape's guess and the roof's defaults.
            var o = overrides != null && i < overrides.Count ? overrides[i] as JsonObject : null;
            // An edge's own kind, where set, wins over the shape's guess.
            var kind = (string?)o?["kind"] switch { "gable" => EdgeKind.Gable, "eave" => EdgeKind.Eave, _ => kinds[i] };
            // An edge without its own overhang takes the gable overhang (0.3 by default) if it
            // ended up a gable, and the eave overhang (0.5) otherwise.
            return new EdgeRule(kind, Json.Number(o?["pitch"]) ?? pitch, Json.Number(o?["overhang"]) ?? (kind == EdgeKind.Gable ? rake : overhang));
        })];
    }

    /// <summary>What a shape makes of a contour: which edges are eaves and which are gables.</summary>
    public static EdgeKind[] Kinds(string shape, IReadOnlyList<Vec2> outline, string ridgeDirection = "auto", int lowEdge = -1, bool flip = false)
    {
        int n = outline.Count;
        double Len(int k) => (outline[(k + 1) % n] - outline[k]).Length;
        var kinds = Enumerable.Repeat(EdgeKind.Eave, n).ToArray();
        if (shape == "shed")
        {
            // An explicit low edge is used only when it is a valid index. A negative or too-large
            // value falls back to the geometric choice.
            int low = lowEdge >= 0 && lowEdge < n ? lowEdge : ShedLow(outline, ridgeDirection);
            // Flipping moves the low edge to the edge across from it, so the shed then falls the
            // other way.
            if (flip) low = Across(outline, low);
            // A shed has one eave, the low edge. Every other edge is a gable.
            for (int k = 0; k < n; k++) if (k != low) kinds[k] = EdgeKind.Gable;
            return kinds;
        }
        if (shape is not ("gable" or "barrel")) return kinds;   // every other shape keeps every edge an eave
        // The cross-product sign of a convex corner flips with winding. Comparing against the
        // outline's own orientation gives the same answer for clockwise and anticlockwise
        // contours.
        bool ccw = Polygon2.SignedArea(outline) > 0;            // convexity is winding-dependent: decide it once this way round
        bool Convex(int k)
        {
            var a = outline[(k + n - 1) % n]; var b = outline[k]; var c = outline[(k + 1) % n];
            // The comparison binds looser than the cross test, so this reads as (cross > 0) ==
            // ccw.
            return Vec2.Cross(b - a, c - b) > 0 == ccw;
        }
        // The test groups as (n == 4 && ridgeDirection is "x") or "y", because "is" binds tighter
        // than "&&". This means the branch is taken only when n == 4.
        if (n == 4 && ridgeDirection is "x" or "y")
        {
            // A rectangle ridged along a chosen axis: the edges running across
            // that axis are the gables.
            for (int k = 0; k < n; k++)
            {
                var d = outline[(k + 1) % n] - outline[k];
                // For an "x" ridge, edges that run more in Y than in X are the gables. For a "y"
                // ridge, edges that run more in X are the gables.
                if (Math.Abs(d.Y) > Math.Abs(d.X) == (ridgeDirection == "x")) kinds[k] = EdgeKind.Gable;
            }
            return kinds;
        }
        // An edge convex at both ends and no longer than either neighbour is a gable.
        for (int k = 0; k < n; k++)
            if (Convex(k) && Convex((k + 1) % n) && Len(k) <= Len((k + n - 1) % n) + 1e-9 && Len(k) <= Len((k + 1) % n) + 1e-9)
                kinds[k] = EdgeKind.Gable;
        // A square or other regular outline makes every edge qualify. Turning every odd edge back
        // to an eave leaves alternate gables, so the ridge has a direction.
        if (kinds.All(k => k == EdgeKind.Gable))               // every edge alike: alternate edges go back to eaves
            for (int k = 1; k < n; k += 2) kinds[k] = EdgeKind.Eave;
        return kinds;
    }

    /// <summary>
    /// The low edge of a shed roof. Without a ridge direction it is the longest
    /// edge; with one, it is, among the longest edges running along that
    /// direction, the one lying lowest across it.
    /// </summary>
    private static int ShedLow(IReadOnlyList<Vec2> outline, string ridgeDirection)
    {
        int n = outline.Count;
        Vec2 Direction(int i) => outline[(i + 1) % n] - outline[i];
        var all = Enumerable.Range(0, n).ToList();
        if (ridgeDirection is not ("x" or "y"))
            return all.MaxBy(i => Direction(i).Length);
        bool alongX = ridgeDirection == "x";
        var along = all.Where(i => alongX ? Math.Abs(Direction(i).X) > Math.Abs(Direction(i).Y)
                                          : Math.Abs(Direction(i).Y) > Math.Abs(Direction(i).X)).ToList();
        // If no edge runs mainly along the chosen axis, the longest edge is used, just as for
        // "auto".
        if (along.Count == 0) return all.MaxBy(i => Direction(i).Length);
        double longest = along.Max(i => Math.Abs(alongX ? Direction(i).X : Direction(i).Y));
        // Edges within 1e-6 of the longest projected length all count as longest. The lowest of
        // these, across the axis, is then taken by its midpoint.
        var longestEdges = along.Where(i => Math.Abs(alongX ? Direction(i).X : Direction(i).Y) >= longest - 1e-6).ToList();
        return longestEdges.MinBy(i => alongX ? outline[i].Y + Direction(i).Y / 2 : outline[i].X + Direction(i).X / 2);
    }

    /// <summary>
    /// The edge across from edge <paramref name="i"/>: of the edges within 10°
    /// of parallel to it, the one whose midpoint lies farthest from it; the
    /// edge itself where there is none.
    /// </summary>
    private static int Across(IReadOnlyList<Vec2> outline, int i)
    {
        int n = outline.Count;
        var a = outline[i];
        var dir = (outline[(i + 1) % n] - a).Normalized();
        // The edge must lie more than 1e-6 away to win, so a collinear edge never counts as
        // across. If none qualifies, the edge itself is returned.
        int pick = i; double farthest = 1e-6;
        for (int k = 0; k < n; k++)
        {
            if (k == i) continue;
            var edge = outline[(k + 1) % n] - outline[k];
            // Edges of zero length are skipped, as are edges whose direction differs by more than
            // 10° from the reference edge. The cross product of unit vectors is the sine of the
            // angle between them.
            if (edge.Length < 1e-9 || Math.Abs(Vec2.Cross(dir, edge.Normalized())) > Math.Sin(10 * Math.PI / 180)) continue;
            // The cross product with the unit direction is the perpendicular distance from the
            // edge's line to the other edge's midpoint.
            double distance = Math.Abs(Vec2.Cross(dir, outline[k] + edge * 0.5 - a));
            if (distance > farthest) { farthest = distance; pick = k; }
        }
        return pick;
    }

    /// <summary>
    /// The section a solved member is cut from, in whole millimetres, for the
    /// report.
    /// </summary>
    public static string TimberSection(RoofParts.Member m) =>
        $"{Math.Round(m.Width * 1000)}x{Math.Round(m.Depth * 1000)} mm";

    /// <summary>The slope that fits the shape, or why there is none.</summary>
    public static string? Problem(Resolved r) =>
        r.Flat ? null
        : r.Barrel ? RoofSolver.BarrelProblem(r.Outline, r.Rules, r.Rise)
        : RoofSolver.Problem(r.Outline, r.Rules);

    /// <summary>
    /// The roof's planes, gables and lines, lifted onto its base level, or why
    /// its edges allow none. Nothing for a flat roof.
    /// </summary>
    public static (RoofShape? Shape, string? Problem) Solve(Resolved r)
    {
        if (r.Flat) return (null, null);
        try
        {
            // The barrel solver is passed 7.5 as a fixed argument. Pitched shapes pass the mansard
            // break, which is null for other shapes.
            var shape = r.Barrel ? RoofSolver.SolveBarrel(r.Outline, r.Rules, r.Rise, 7.5) : RoofSolver.Solve(r.Outline, r.Rules, r.Mansard);
            // The solver works from z = 0. Every point, and the arc's centre height, is raised by
            // BaseZ so that the shape sits on the plates.
            Vec3 Lift(Vec3 p) => p with { Z = p.Z + r.BaseZ };
            return (new RoofShape(
                [.. shape.Planes.Select(p => p with { Points = [.. p.Points.Select(Lift)] })],
                [.. shape.Gables.Select(g => (g.Item1, g.Item2.Select(Lift).ToArray()))],
                [.. shape.Lines.Select(l => l with { A = Lift(l.A), B = Lift(l.B) })],
                shape.Outline, shape.Rules,
                shape.Arc is { } arc ? arc with { Zc = arc.Zc + r.BaseZ } : null), null);
        }
        catch (ArgumentException e)
        {
            return (null, e.Message);
        }
    }

    /// <summary>
    /// The span of a barrel vault over <paramref name="outline"/>, across its
    /// eaves; nothing where the outline takes no vault.
    /// </summary>
    public static double? BarrelSpan(IReadOnlyList<Vec2> outline)
    {
        // Pitch and overhang do not matter here. Only the edge kinds decide the vault, so any
        // placeholder rule will do.
        var (sides, rules) = RoofSolver.Orient(outline, [.. Kinds("barrel", outline).Select(k => new EdgeRule(k, 30, 0))]);
        if (RoofSolver.BarrelProblem(sides, rules, null) != null) return null;
        // Once the barrel check has passed, the oriented outline is taken to have four sides with
        // at least one eave.
        int eave = Enumerable.Range(0, 4).First(k => rules[k].Kind == EdgeKind.Eave);
        // The span is the distance from eave corner eave+2 to the eave's line, measured square to
        // that eave.
        return Vec2.Dot(sides[eave + 2] - sides[eave], (sides[eave + 1] - sides[eave]).Normalized().Perp);
    }

    /// <summary>The contour pushed out by each edge's overhang.</summary>
    public static Vec2[] EaveOutline(Resolved r)
    {
        var (sides, rules) = RoofSolver.Orient(r.Outline, r.Rules);
        return RoofSolver.OffsetEdges(sides, [.. rules.Select(x => x.Overhang)]);
    }

    /// <summary>
    /// The colour of a roof's gutters, downpipes and snow guards: its own where
    /// set, otherwise that of the metal they are made of.
    /// </summary>
    private static string MetalColor(Entity roof) => roof.Str("gutterColor") is { Length: > 0 } own ? own
        : roof.Str("gutterMaterial") switch { "copper" => "#b87333", "zinc_titanium" => "#8c9399", "painted" => "#3c4247", _ => "#a9b0b6" };

    /// <summary>
    /// The roof as parts: the deck, the covering, the openings, the timber, the
    /// drainage and the snow guards, with the eaves, ridges, hips, valleys and
    /// breaks the plan carries. Only a problem when the roof has too few
    /// corners or cannot be solved.
    /// </summary>
    public static ElementGeometry? Geometry(Entity roof, IModelView m, IServices? services = null)
    {
        var problems = new List<string>();
        // Resolve fails only on a contour with fewer than three corners.
        if (Resolve(roof, m) is not { } r) return new ElementGeometry([], null, null, ["A roof needs at least 3 corners."]);
        var parts = new List<GeometryPart>();
        var plan = new List<PlanItem>();

        // The eave outline: the contour pushed out by each edge's overhang.
        var eaves = EaveOutline(r);
        plan.Add(new PlanItem("overhead", true, eaves));

        string material = RoofCoverings.MaterialOf(roof, m), colour = RoofCoverings.ColorOf(roof, m, r.Covering);
        if (r.Flat)
        {
            // A flat roof is one stack of the deck and the covering over the
            // eave outline, from the base level up.
            GeometryPart Deck(Solid s) => new("Deck", RoofCoverings.DeckColorOf(roof, m), s, RoofCoverings.DeckMaterialOf(roof, m), "deck");
            // The deck runs from BaseZ to BaseZ + StructureDepth. The covering starts where the
            // deck stops, so the two never overlap.
            if (Prism.ExtrudeFootprint(eaves, r.BaseZ, r.StructureDepth, "deck") is { } structure) parts.Add(Deck(structure));
            if (Prism.ExtrudeFootprint(eaves, r.BaseZ + r.StructureDepth, r.Covering.Thickness, "covering") is { } coating)
                parts.Add(new GeometryPart("Covering", colour, coating, material, "covering"));
            return new ElementGeometry(parts, plan, [.. r.Outline.Select(p => new Vec3(p.X, p.Y, r.PlateZ))]);
        }

        var (shape, problem) = Solve(r);
        if (shape is null)
            return new ElementGeometry([], plan, [.. r.Outline.Select(p => new Vec3(p.X, p.Y, r.PlateZ))], [problem ?? "The roof cannot be solved."]);

        double minPitch = RoofRuleSection.MinPitch(m, r.Covering);
        // Barrels are exempt, because their slope is not set by the edge pitches. Gable rules are
        // not checked either.
        if (!r.Barrel && r.Rules.Any(x => x.Kind == EdgeKind.Eave && x.Pitch < minPitch))
            problems.Add($"{r.Covering.Id} needs a pitch of at least {minPitch:0}°.");

        var openings = r.Barrel ? [] : RoofOpenings.Place(roof, shape, m, problems);
        if (r.Barrel && RoofOpenings.Of(roof).Any()) problems.Add("A barrel roof takes no roof windows or dormers yet: they are left out.");

        // An unframed roof's body is its deck: a band under the covering.
        if (!r.Framed)
        {
            var deck = Band(r, shape, openings, 0, r.StructureDepth, "deck");
            if (deck is { Count: > 0 }) parts.Add(new GeometryPart("Deck", RoofCoverings.DeckColorOf(roof, m), Openings.Combine(deck, "deck"), RoofCoverings.DeckMaterialOf(roof, m), "deck"));
        }

        // The covering: a band over the structure, holed at the openings.
        var sheet = Band(r, shape, openings, r.StructureDepth, r.Covering.Thickness, "covering");
        if (sheet.Count > 0) parts.Add(new GeometryPart("Covering", colour, Openings.Combine(sheet, "covering"), material, "covering"));

        // The openings: roof window frames, dormer walls, dormer roofs and
        // glass, each kind gathered into one part.
        var roofWindows = new List<Solid>();
        var dormerWalls = new List<Solid>();
        var dormerRoofs = new List<Solid>();
        var glass = new List<Solid>();
        foreach (var opening in openings)
            if (opening.Opening.Kind == "window")
            {
                // A framed window cuts through the battens and the covering only. In an unframed
                // roof it cuts through the full deck and covering.
                var (windowFrames, pane, item) = RoofOpenings.WindowGeometry(opening, r.Framed ? r.StructureDepth + r.Covering.Thickness : r.Thickness);
                roofWindows.AddRange(windowFrames); glass.AddRange(pane); plan.Add(item);
            }
            else
            {
                var (walls, roofs, panes, legend) = RoofOpenings.DormerGeometry(opening, r.Covering.Thickness);
                dormerWalls.AddRange(walls); dormerRoofs.AddRange(roofs); glass.AddRange(panes); plan.Add(legend);
            }

        if (roofWindows.Count > 0) parts.Add(new GeometryPart("Roof windows", "#3c4247", Openings.Combine(roofWindows, "roof-windows"), null, "roof-windows"));
        if (dormerWalls.Count > 0) parts.Add(new GeometryPart("Dormer walls", "#ece8df", Openings.Combine(dormerWalls, "dormer-walls"), null, "dormer-walls"));
        if (dormerRoofs.Count > 0) parts.Add(new GeometryPart("Dormer roofs", colour, Openings.Combine(dormerRoofs, "dormer-roofs"), material, "dormer-roofs"));
        if (glass.Count > 0) parts.Add(new GeometryPart("Glass", "#9cc7e6", Openings.Combine(glass, "glass"), null, "glass"));

        // The structure: each rafter and each truss member its own part, named
        // by its job and section, and numbered within its role.
        var counts = new Dictionary<string, int>();
        foreach (var member in RoofParts.Framing(r, shape, openings))
        {
            // Members with no body are skipped and do not take a number.
            if (member.Body(member.Role) is not { } body) continue;
            // Truss members carry their truss number, counted from 1, in the key. Each truss's
            // roles are then numbered on their own.
            string role = member.Truss >= 0 ? $"truss:{member.Truss + 1}:{member.Role}" : "timber:" + member.Role;
            counts[role] = counts.GetValueOrDefault(role) + 1;
            int n = counts[role];
            parts.Add(new GeometryPart($"{RoofParts.RoleLabel(member.Role)} {TimberSection(member)}", "#b98a5a", body, null, $"{role}:{n}")
            {
                PropertySet = "Zensaren_Timber",
                Properties = [("Role", RoofParts.RoleLabel(member.Role)), ("Section", TimberSection(member)),
                              ("Grade", r.Grade), ("Length", Math.Round(member.Length, 3).ToString(CultureInfo.InvariantCulture))]
            });
        }
        string metal = MetalColor(roof);
        const double outletDiameter = 0.05;
        var gutters = RoofParts.Gutters(r, shape);
        var spec = Drainage.Spec.Of(roof);
        // Each outlet is indexed by gutter. Outlets whose attachment is non-null are led elsewhere
        // and get no downpipe of their own.
        var all = Drainage.Outlets(m, r, gutters); // every outlet, as (gutter index, fraction, attachment)
        for (int g = 0; g < gutters.Count; g++)
        {
            var fractions = all.Where(x => x.Item1 == g).Select(x => x.Item2).ToList();
            var channel = Drainage.Gutter(gutters[g], spec, fractions, "gutter");
            if (channel.Count > 0)
                parts.Add(new GeometryPart(spec.Box ? "Box gutter" : "Half-round gutter", metal, Openings.Combine(channel, "gutter"), null, $"gutter:{g + 1}"));
        }

        // Each free outlet drains down a pipe to the ground, marked in plan by
        // a ring at its foot.
        var ground = Drainage.GroundAt(m, services);
        int downpipes = 0;
        foreach (var (g, fraction, attachment) in all)
        {
            if (attachment is not null) continue; // only a free outlet gets its own downpipe
            var gutter = gutters[g];
            var centreline = Drainage.Chain(
                Drainage.OutletAt(gutter, fraction, all.Where(x => x.Item1 == g).Select(x => x.Item2).ToList(), spec),
                gutter.Out, Drainage.DefaultRoute(Drainage.OutFromWall(r, gutter, spec)), ground, false, outletDiameter);
            var pipe = Drainage.PipeSolids(centreline, outletDiameter, "downpipe");
            if (pipe.Count > 0) parts.Add(Drainage.PipePart("Downpipe", metal, Openings.Combine(pipe, "downpipe"), $"downpipe:{++downpipes}", centreline));
            var foot = centreline[^1].Xy; // the gulley grate at the ground
            // Twelve points at 30° steps, on a ring of radius 0.05 m around the foot of the pipe.
            plan.Add(new PlanItem("symbol", true, [.. Enumerable.Range(0, 12).Select(k => foot + new Vec2(Math.Cos(k * Math.PI / 6), Math.Sin(k * Math.PI / 6)) * 0.05)]));
        }
        var guards = RoofParts.SnowGuards(r, shape, openings).Select(s => RoofParts.Tube(s.Item1, s.Item2, 0.015, 0, "snow")).OfType<Solid>().ToList();
        if (guards.Count > 0) parts.Add(new GeometryPart("Snow guards", metal, Openings.Combine(guards, "snow"), null, "snow"));
        // Ridges, hips, valleys and mansard breaks are drawn in plan.
        foreach (var l in shape.Lines.Where(l => l.Kind is LineKind.Ridge or LineKind.Hip or LineKind.Valley or LineKind.Break))
            plan.Add(new PlanItem(l.Kind.ToString().ToLowerInvariant(), false, [l.A.Xy, l.B.Xy]));
        return new ElementGeometry(parts, plan, [.. r.Outline.Select(p => new Vec3(p.X, p.Y, r.PlateZ))], problems.Count > 0 ? problems : null);
    }

    /// <summary>
    /// The band under each roof plane, from <paramref name="from"/> below it to
    /// <paramref name="from"/> plus <paramref name="depth"/>, both measured
    /// square to the plane, with the plane's openings cut through. For a barrel
    /// vault, the shell between the two offsets of the arc, without openings.
    /// </summary>
    private static List<Solid> Band(Resolved r, RoofShape shape, IReadOnlyList<RoofOpenings.Placed> openings, double from, double depth, string tag)
    {
        var solids = new List<Solid>();
        if (r.Barrel)
        {
            if (shape.Arc is { } arc)
                foreach (var plane in shape.Planes)
                {
                    // At zero offset the plane's own points are reused, so the inner face of the
                    // first layer lies exactly on the solved surface.
                    var upper = from == 0 ? plane.Points : [.. plane.Points.Select(q => arc.Out(q, from))];
                    if (Shell([.. upper], [.. plane.Points.Select(q => arc.Out(q, from + depth))], tag) is { } vault)
                        solids.Add(vault);
                }
            return solids;
        }
        for (int i = 0; i < shape.Planes.Count; i++)
        {
            var plane = shape.Planes[i];
            // An offset measured square to a plane of pitch p is 1/cos p as tall when measured
            // vertically. For example, 0.2 m under a 60° plane is 0.4 m straight down.
            double below = from / Math.Cos(plane.Pitch * Math.PI / 180);
            var holes = openings.Where(x => x.Host.PlaneIndex == i).Select(x => x.Hole.Select(q => q with { Z = q.Z + below }).ToArray()).ToList();
            // The extrusion is vertical, so the band's thickness square to the plane is depth. Its
            // vertical height is scaled by the same 1/cos factor.
            if (Prism.Extrude(plane.Points.Select(q => q with { Z = q.Z + below }).ToArray(), holes,
                    new Vec3(0, 0, depth / Math.Cos(plane.Pitch * Math.PI / 180)), tag) is { } band) solids.Add(band);
        }
        return solids;
    }

    /// <summary>
    /// The roof's full outer skin for the clash count: the covering of a framed
    /// roof, the whole slab of a flat one, or the band of the full thickness
    /// otherwise. Nothing when the roof cannot be built.
    /// </summary>
    public static Solid? Envelope(Entity roof, IModelView m)
    {
        if (Resolve(roof, m) is not { } r) return null;
        // The framed envelope builds the whole geometry just to keep its covering part.
        if (r.Framed)
        {
            var geometry = Geometry(roof, m);
            return geometry?.Parts.FirstOrDefault(p => p.Key == "covering")?.Solid;
        }
        if (r.Flat)
            return Prism.ExtrudeFootprint(EaveOutline(r), r.BaseZ, r.Thickness, "covering");
        var shape = Solve(r).Shape;
        if (shape is null) return null;
        var bands = Band(r, shape, r.Barrel ? [] : RoofOpenings.Place(roof, shape, m, new List<string>()), 0, r.Thickness, "covering");
        return bands.Count > 0 ? Openings.Combine(bands, "covering") : null;
    }

    /// <summary>
    /// The roof's quantities: the base areas and line lengths, the covering,
    /// the deck of an unframed roof, the dormer coverings, the openings, the
    /// timber, the drainage and the snow guards.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity roof, ElementGeometry? geometry, IModelView m)
    {
        if (Resolve(roof, m) is not { } r) yield break;
        if (r.Flat)
        {
            // A flat roof is measured on its eave outline in plan.
            double area = Math.Abs(Polygon2.SignedArea(EaveOutline(r)));
            yield return new QuantitySet("Qto_RoofBaseQuantities", [new("GrossArea", area, "AREA", "Covering")]);
            var flatSet = CoveringSet(roof, r, m, area, area);
            if (flatSet is not null) yield return flatSet;
            var deck = DeckSet(roof, r, m, area, area, geometry);
            if (deck is not null) yield return deck;
            yield break;
        }

        // A roof that cannot be solved produces no quantities at all, not even base areas.
        if (Solve(r).Shape is not { } shape) yield break;

        var openings = r.Barrel ? [] : RoofOpenings.Place(roof, shape, m, new List<string>());
        var files = new List<Quantity>
        {
            new("GrossArea", shape.Planes.Sum(p => VecMath.NewellNormal(p.Points).Length), "AREA", $"Covering ({r.Covering.Id})"),
            new("NetArea", shape.Planes.Sum(p => VecMath.NewellNormal(p.Points).Length)
                          - openings.Sum(h => VecMath.NewellNormal(h.Hole.ToList()).Length), "AREA", "Covering, net"),
            new("ProjectedArea", shape.Planes.Sum(p => Math.Abs(Polygon2.SignedArea([.. p.Points.Select(x => x.Xy)]))), "AREA", "In plan")
        };
        foreach (var (kind, name, label) in new[]
        {
            (LineKind.Ridge, "RidgeLength", "Ridge"), (LineKind.Hip, "HipLength", "Hips"),
            (LineKind.Valley, "ValleyLength", "Valleys"), (LineKind.Eave, "EaveLength", "Eaves"),
            (LineKind.Verge, "VergeLength", "Verges (gables)"), (LineKind.Break, "BreakLength", "Mansard break")
        })
        if (shape.Lines.Where(l => l.Kind == kind).Sum(l => l.Length) is { } total and > 1e-6)
            files.Add(new(name, total, "LENGTH", label));
        yield return new QuantitySet("Qto_RoofBaseQuantities", files);

        // files[0] and files[1] are always GrossArea and NetArea, because the line lengths are
        // added after them.
        var coveringSet = CoveringSet(roof, r, m, files[0].Value, files[1].Value);
        if (coveringSet is not null) yield return coveringSet;

        if (!r.Framed)
        {
            var deckSet = DeckSet(roof, r, m, files[0].Value, files[1].Value, geometry);
            if (deckSet is not null) yield return deckSet;
        }
        var dormerSet = DormerSet(roof, r, m, openings);
        if (dormerSet is not null) yield return dormerSet;

        // The openings' own quantities.
        var opQ = RoofOpenings.Quantities(openings).ToList();
        if (opQ is { Count: > 0 }) yield return new QuantitySet("Zensaren_RoofOpeningQuantities", opQ, "openings", "Roof windows and dormers");

        // The timber: its volume, the counts of rafters, trusses and collar
        // ties, and the length of each role.
        var members = RoofParts.Framing(r, shape, openings);
        if (members.Count > 0)
        {
            var q = new List<Quantity>
            {
                new("TimberVolume", members.Sum(x => x.Volume), "VOLUME", "Sawn timber"),
                new("RafterCount", members.Count(x => x.Role == "rafter"), "COUNT", $"Rafters {roof.Str("rafterSection") ?? "8x16"}")
            };
            if (members.Any(x => x.Truss >= 0))
                q.Add(new("TrussCount", members.Where(x => x.Truss >= 0).Select(x => x.Truss).Distinct().Count(), "COUNT",
                    $"Trusses ({r.Grade})"));
            int collars = members.Count(x => x.Role == "collar");
            if (collars > 0) q.Add(new("CollarTieCount", collars, "COUNT", "Collar ties"));
            foreach (var (role, name, label) in new[]
            {
                ("plate", "WallPlateLength", "Wall plates"), ("ridge", "RidgeBeamLength", "Ridge beam"),
                ("purlin", "PurlinLength", "Purlins"), ("hip", "HipRafterLength", "Hip rafters"),
                ("valley", "ValleyRafterLength", "Valley rafters"), ("trimmer", "TrimmerLength", "Trimmers"),
                ("rafter", "RafterLength", "Rafters"), ("collar", "CollarTieLength", "Collar ties"),
                ("topChord", "TopChordLength", "Top chords"), ("bottomChord", "BottomChordLength", "Bottom chords"),
                ("web", "WebLength", "Truss webs")
            })
                if (members.Where(x => x.Role == role).Sum(x => x.Length) is { } sum and > 1e-6)
                    q.Add(new(name, sum, "LENGTH", label));
            yield return new QuantitySet("Zensaren_RoofStructureQuantities", q, "timber", "Timber structure");
        }

        // The drainage: the gutters' run, and the downpipes' count and length,
        // read from the parts the geometry built where it is given and traced
        // afresh otherwise.
        var gutters = RoofParts.Gutters(r, shape);
        if (gutters.Count > 0)
        {
            var spec = Drainage.Spec.Of(roof);
            var ground = Drainage.GroundAt(m);
            var all = Drainage.Outlets(m, r, gutters);
            var built = geometry?.Parts.Where(p => p.Key?.StartsWith("downpipe:") ?? false).Select(Drainage.BuiltLength).ToList();
            // Built lengths are matched to free outlets by their order. Any outlet past the end of
            // the built list, or with no length, is traced again.
            var downpipeLengths = all.Where(x => x.Item3 is null).Select((x, k) => built is not null && k < built.Count
                && built[k] is { } got ? got
                : Drainage.LengthOf(Drainage.Chain(
                    Drainage.OutletAt(gutters[x.Item1], x.Item2, all.Where(y => y.Item1 == x.Item1).Select(y => y.Item2).ToList(), spec), gutters[x.Item1].Out,
                    Drainage.DefaultRoute(Drainage.OutFromWall(r, gutters[x.Item1], spec)), ground, false, 0.05))).ToList();
            var q = new List<Quantity>
            {
                new("GutterLength", gutters.Sum(x => x.Length), "LENGTH", $"{(spec.Box ? "Box gutter" : "Half-round gutter")} {Math.Round(spec.Width * 1000)}")
            };
            // Every gutter run counts two end caps, one at each end.
            if (spec.Ends) q.Add(new("GutterEndCount", gutters.Count * 2, "COUNT", "Gutter end caps"));
            if (downpipeLengths.Count > 0)
            {
                q.Add(new("DownpipeCount", downpipeLengths.Count, "COUNT", "Downpipes"));
                q.Add(new("DownpipeLength", downpipeLengths.Sum(), "LENGTH", "Downpipe Ø100"));
            }
            yield return new QuantitySet("Zensaren_RoofDrainageQuantities", q, "drainage", "Gutters and downpipes");
        }

        var guards = RoofParts.SnowGuards(r, shape, openings);
        if (guards.Count > 0)
            yield return new QuantitySet("Zensaren_RoofSnowGuardQuantities",
                [new("Length", guards.Sum(x => (x.Item2 - x.Item1).Length), "LENGTH", "Snow guards")], "snow", "Snow guards");
    }

    /// <summary>The covering, by its area laid.</summary>
    private static QuantitySet? CoveringSet(Entity roof, Resolved r, IModelView m, double gross, double net) =>
        RoofCoverings.MaterialOf(roof, m) is not { } material ? null : new QuantitySet("Zensaren_RoofCoveringQuantities",
        [
            new("Width", r.Covering.Thickness, "LENGTH", "Thickness"),
            new("GrossArea", gross, "AREA", "Gross area"), new("NetArea", net, "AREA", "Net area")
        ], "covering", $"Covering ({RoofCoverings.NameOf(roof)})", material);

    private static QuantitySet? DormerSet(Entity roof, Resolved r, IModelView m, IReadOnlyList<RoofOpenings.Placed> holes)
    {
        if (RoofCoverings.MaterialOf(roof, m) is not { } material) return null;
        var (count, area) = RoofOpenings.DormerRoofs(holes);
        if (count <= 0) return null;
        return new QuantitySet("Zensaren_RoofDormerCoveringQuantities",
        [
            new("Width", r.Covering.Thickness, "LENGTH", "Thickness"),
            new("GrossArea", area, "AREA", "Gross area"), new("NetArea", area, "AREA", "Net area"),
            new("Count", count, "COUNT", "Dormers")
        ], "dormer-roofs", $"Dormer covering ({RoofCoverings.NameOf(roof)})", material);
    }

    private static QuantitySet? DeckSet(Entity roof, Resolved r, IModelView m, double gross, double net, ElementGeometry? geometry)
    {
        if (RoofCoverings.DeckMaterialOf(roof, m) is not { } material) return null;
        double thickness = r.StructureDepth;
        // A measured deck volume is preferred when the geometry has a deck part. Otherwise the
        // volume is the area times the thickness.
        double? volume = geometry?.Parts.FirstOrDefault(p => p.Key == "deck") is { } deck
            ? Measure.Volume(deck.Solid) : null;
        return new QuantitySet("Zensaren_RoofDeckQuantities",
        [
            new("Width", thickness, "LENGTH", "Thickness"),
            new("GrossArea", gross, "AREA", "Gross area"), new("NetArea", net, "AREA", "Net area"),
            new("GrossVolume", r.Barrel && volume is { } v ? v : gross * thickness, "VOLUME", "Gross volume"),
            new("NetVolume", volume ?? net * thickness, "VOLUME", "Net volume")
        ], "deck", $"Deck ({RoofCoverings.DeckNameOf(roof)})", material);
    }

    /// <summary>A closed skin: <paramref name="inner"/> and <paramref name="outer"/>
    /// capped and joined over their boundary, turned so that its volume comes
    /// out positive. Nothing when the skin encloses no volume.</summary>
    private static Solid? Shell(IReadOnlyList<Vec3> inner, IReadOnlyList<Vec3> outer, string tag)
    {
        int n = inner.Count;
        var points = inner.Concat(outer).ToList();
        var tris = new List<(int, int, int)>();
        // The two caps of the shell: the inner face is fanned from vertex 0 with its winding
        // reversed, and the outer face is fanned from vertex n. This lets both caps face outward
        // once the whole mesh is turned the same way.
        for (int k = 1; k + 1 < n; k++) { tris.Add((0, k + 1, k)); tris.Add((n, n + k, n + k + 1)); }
        // Each boundary edge k→k2 is joined to its copy on the outer ring by two triangles. The
        // outer ring is offset by n, so vertex k of the inner list pairs with vertex n + k.
        for (int k = 0; k < n; k++)
        {
            int k2 = (k + 1) % n;
            tris.Add((k, k2, n + k2));
            tris.Add((k, n + k2, n + k));
        }
        double signed = 0;
        // This sums the signed volumes of the tetrahedra from the origin to each triangle. The
        // result is the enclosed volume, with its sign set by the winding, whatever the origin is.
        foreach (var (a, b, c) in tris) signed += Vec3.Dot(points[a], Vec3.Cross(points[b], points[c])) / 6;
        // Coincident or flat offsets enclose no volume, and a solid built from them would be
        // degenerate.
        if (Math.Abs(signed) < 1e-12) return null;
        // A negative volume means the triangles wind inward. Swapping the last two indices of
        // every triangle flips them all at once.
        return SolidFromMesh.Build(points, signed < 0 ? [.. tris.Select(x => (x.Item1, x.Item3, x.Item2))] : tris, tag);
    }

    /// <summary>
    /// The attributes a new roof of style <paramref name="s"/> is written with
    /// over <paramref name="contour"/>.
    /// </summary>
    public static JsonObject Attrs(RoofCatalog.Style s, IEnumerable<Vec2> contour)
    {
        var attrs = new JsonObject
        {
            ["contour"] = Slabs.ContourJson(contour), ["style"] = s.Id, ["shape"] = s.Shape, ["ridgeDirection"] = "auto", ["pitch"] = s.Pitch, ["overhang"] = s.Overhang,
            ["gableOverhang"] = s.GableOverhang, ["covering"] = s.Covering, ["coveringMaterial"] = s.Covering,
            ["gutterProfile"] = s.GutterProfile, ["gutterMaterial"] = s.GutterMaterial,
            // Snow guards as the style sets them, else as the covering's
            // default, stored as "True" or "False".
            ["snowGuards"] = s.SnowGuards ?? RoofCatalog.CoveringOf(s.Covering).SnowGuards ? "True" : "False",
            // The framing behind the covering and its sections, as the style
            // sets them, else rafters of 8x16 at 0.8 m with purlins.
            ["structure"] = s.Structure ?? "rafters", ["rafterSection"] = s.RafterSection ?? "8x16",
            ["rafterSpacing"] = s.RafterSpacing ?? 0.8,
            ["purlins"] = s.Structure is null or "rafters" ? 1 : 0,
            ["eaveOffset"] = 0.0, ["timberGrade"] = s.TimberGrade ?? "C24",
            ["rafterTail"] = "plumb", ["rafterSeat"] = "birdsmouth"
        };
        if (s.WebSection is not null) attrs["webSection"] = s.WebSection;
        if (s.GutterColor.Length > 0) attrs["gutterColor"] = s.GutterColor;
        if (s.Shape == "mansard")
        {
            attrs["upperPitch"] = s.UpperPitch;
            attrs["mansardInset"] = s.MansardInset;
        }
        // The rise is a fraction of the span across the eaves, rounded to millimetres. For
        // example, a 6 m span at 0.25 gives 1.5. If the outline takes no vault, no rise is
        // written.
        if (s.Shape == "barrel" && BarrelSpan([.. contour]) is { } span) attrs["rise"] = Math.Round(span * s.BarrelRise, 3);
        return attrs;
    }

    public static readonly string[] RafterSections =
        ["8x16", "10x16", "10x18", "10x20", "12x22", "45x95 mm", "45x120 mm", "45x145 mm", "45x170 mm", "45x195 mm", "45x220 mm", "45x245 mm", "70x220 mm"];
    public static readonly string[] Structures = ["rafters", "collar", "trusses", "none"];
    public static readonly string[] TimberGrades = ["C14", "C16", "C18", "C24", "C30", "GL24h", "GL28h", "GL30c"];
    public static readonly (double Thickness, double Depth) WallPlate = (0.14, 0.14), RidgeBeam = (0.14, 0.20), HipRafter = (0.10, 0.20), Purlin = (0.14, 0.16);

    /// <summary>
    /// The roof as the rest of the package sees it: its make and geometry, the
    /// level the contour stands at, and the rule on each edge.
    /// </summary>
    public sealed record Resolved(Entity Roof, IReadOnlyList<Vec2> Outline, IReadOnlyList<EdgeRule> Rules, double PlateZ)
    {
        public bool Flat => Roof.Str("shape") == "flat";

        /// <summary>
        /// A barrel vault: every eave run is one circular arc from its chord and
        /// a rise, the odd edge out a straight gable the arc is struck between.
        /// </summary>
        public bool Barrel => Roof.Str("shape") == "barrel";

        /// <summary>The vault's rise in metres, as written.</summary>
        public double? Rise => Roof.NumOrNull("rise");

        public Mansard? Mansard => Roof.Str("shape") == "mansard"
            ? new(Roof.NumOrNull("upperPitch") ?? 30,
                  (Roof.NumOrNull("mansardInset") ?? 1) * Math.Tan((Roof.NumOrNull("pitch") ?? 30) * Math.PI / 180))
            : null;

        /// <summary>True when the roof is pitched, not a vault, and has a structure.</summary>
        public bool Framed => !Flat && !Barrel && Roof.Str("structure") != "none";

        /// <summary>
        /// Any value other than "collar" or "trusses", including "none", gives the rafter scheme.
        /// </summary>
        public string Scheme => Roof.Str("structure") is "collar" or "trusses" ? Roof.Str("structure")! : "rafters";
        public string Grade => string.IsNullOrEmpty(Roof.Str("timberGrade")) ? "C24" : Roof.Str("timberGrade")!;

        /// <summary>A truss web's section: as written, else the rafter's thickness by 95 mm.</summary>
        public (double Thickness, double Depth) Web => Zensaren.Architecture.Roofs.Roof.Section(Roof.Str("webSection"), (Rafter.Thickness, 0.095));
        public RoofCatalog.Covering Covering
        {
            // A written covering thickness is used only above 1 mm. Smaller values keep the
            // catalogue thickness.
            get { var c = RoofCatalog.CoveringOf(Roof.Str("covering")); return Roof.NumOrNull("coveringThickness") is { } w and > 0.001 ? c with { Thickness = w } : c; }
        }

        /// <summary>The section the rafters are cut to: as written, else 80 by 160 mm.</summary>
        public (double Thickness, double Depth) Rafter => Zensaren.Architecture.Roofs.Roof.Section(Roof.Str("rafterSection"), (0.08, Deck));

        /// <summary>Where the structure starts: a framed roof sits on its wall plates.</summary>
        public double BaseZ => PlateZ + (Framed ? WallPlate.Depth : 0);

        /// <summary>The deck's thickness: as written, else the default deck.</summary>
        public double DeckThickness => Roof.NumOrNull("deckThickness") is { } dk and > 0.005 ? dk : Deck;

        /// <summary>The body the structure makes, before the covering goes on it: the deck, or the rafters and the battens above them.</summary>
        public double StructureDepth => !Framed ? DeckThickness : Rafter.Depth + Battens;

        /// <summary>Everything the shell is made of, laid down over the contour.</summary>
        public double Thickness => StructureDepth + Covering.Thickness;
    }
}
