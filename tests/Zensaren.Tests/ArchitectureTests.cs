using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Engine;

namespace Zensaren.Tests;

/// Architecture's jobs through the engine as the start joins it, then the rules they rest on.
public class ArchitectureTests
{

    static JsonArray House => Pts([0, 0], [10, 0], [10, 6], [0, 6]);

    static async Task<double> Q(Engine.Client c, string id, string set, string name) =>
        (double)(await c.Call("quantities", new() { ["id"] = id }))!.AsArray().First(s => (string?)s!["name"] == set)!["quantities"]!
            .AsArray().First(q => (string?)q!["name"] == name)!["value"]!;

    static async Task<IEnumerable<string>> BuildUp(Engine.Client c, string id) =>
        (await c.Call("drafting.buildupPreview", new() { ["element"] = id }))!["texts"]!.AsArray().Select(t => (string)t!["text"]!);

    /// The corners of an element's bodies, as the change sends them.
    static List<Vec3> Body(Engine engine, string id) => [.. engine.Hub.Session.Geometry(id)!.Parts.SelectMany(p => p.Solid.Vertices)];

    static async Task<string[]> House4(Engine.Client c, JsonObject? extra = null)
    {
        var a = new JsonObject { ["points"] = House, ["closed"] = true, ["thickness"] = 0.3, ["height"] = 3 };
        foreach (var (k, v) in extra ?? []) a[k] = v?.DeepClone();
        return [.. (await c.Call("addWall", a))!["ids"]!.AsArray().Select(x => (string)x!)];
    }

    [Fact]
    public async Task FourJoinedWallsWithADoorAndAWindowMeasureWithTheirOpeningsOut()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var w = await House4(c);
        await c.Call("addDoor", new() { ["wallId"] = w[0], ["along"] = 2, ["width"] = 1, ["height"] = 2.1 });
        await c.Call("addWindow", new() { ["wallId"] = w[1], ["x"] = 10, ["y"] = 3, ["width"] = 1.5, ["height"] = 1.2, ["sill"] = 0.9 });
        Assert.Contains("does not fit", await c.Refused("addWindow", new() { ["wallId"] = w[1], ["along"] = 5.9, ["width"] = 1.5 }));
        // The door breaks its wall's plan cut where it stands, though the corner trims the wall's start.
        Assert.Equal(1.5, engine.Hub.Session.Geometry(w[0])!.Plan[0].Points.Max(p => p.X), 6);
        // At a standard corner the relating wall runs through: each wall's body is as long as its axis.
        Assert.Equal(10 * 3 * 0.3 - 1 * 2.1 * 0.3, await Q(c, w[0], "Qto_WallBaseQuantities", "NetVolume"), 6);
        Assert.Equal(6 * 3 - 1.5 * 1.2, await Q(c, w[1], "Qto_WallBaseQuantities", "NetSideArea"), 6);
        Assert.Equal(9, await Q(c, w[2], "Qto_WallBaseQuantities", "NetVolume"), 6);
        // A wall of a thickness and no layers builds up as one layer.
        Assert.Contains("• Wall: 300 mm", await BuildUp(c, w[0]));
        // Under a gable roof ridged along x, the short walls rise to the roof's underside; the long ones keep their top.
        // A new or changed roof draws the walls under it again.
        bool Drawn(string id) => c.Diffs[^1]["render"]!.AsArray().Any(r => (string?)r!["nodeId"] == id);
        var roof = (string)(await c.Call("addRoof", new() { ["points"] = House, ["style"] = "gable", ["attrs"] = new JsonObject { ["ridgeDirection"] = "x", ["pitch"] = 30 } }))!["id"]!;
        Assert.True(Drawn(w[3]));
        // Both gable walls peak on the ridge over y = 3, whichever way their joins trim them.
        foreach (var gableWall in new[] { w[1], w[3] })
        {
            var v = Body(engine, gableWall);
            Assert.Equal(3, v.Where(p => p.Z > v.Max(q => q.Z) - 1e-6).Average(p => p.Y), 6);
        }
        // Its gable: half of 6 m by 3 m × tan 30°, over the plates' 0.14 m.
        Assert.Equal(5.4 + 0.3 * (0.5 * 6 * 3 * Math.Tan(Math.PI / 6) + 6 * 0.14), await Q(c, w[3], "Qto_WallBaseQuantities", "NetVolume"), 1);
        Assert.Equal(9, await Q(c, w[2], "Qto_WallBaseQuantities", "NetVolume"), 6);
        // The gable wall's gross side area holds its gable as its net one does: 6 m × 3 m and more, at least the net.
        double gross = await Q(c, w[3], "Qto_WallBaseQuantities", "GrossSideArea");
        Assert.True(gross > 18 && gross >= await Q(c, w[3], "Qto_WallBaseQuantities", "NetSideArea") - 1e-6, $"{gross}");
        await c.Call("updateRoof", new() { ["id"] = roof, ["attrs"] = new JsonObject { ["pitch"] = 40 } });
        Assert.True(Drawn(w[1]));
    }

    [Fact]
    public async Task AFloorWithAnOpeningMeasuresItsLayers()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var f = (string)(await c.Call("addFloor", new() { ["points"] = House }))!["id"]!;
        await c.Call("addFloorOpening", new() { ["id"] = f, ["points"] = Pts([2, 2], [4, 2], [4, 3], [2, 3]) });
        Assert.Contains("outside the floor", await c.Refused("addFloorOpening", new() { ["id"] = f, ["points"] = Pts([9, 2], [11, 2], [11, 3]) }));
        Assert.Equal(58, await Q(c, f, "Qto_SlabBaseQuantities", "NetArea"), 6);
        Assert.Equal(0.22 * 58, await Q(c, f, "Qto_SlabBaseQuantities", "NetVolume"), 6);
        var layers = (await c.Call("quantities", new() { ["id"] = f }))!.AsArray().Where(s => (string?)s!["name"] == "Zensaren_SlabLayerQuantities").ToList();
        Assert.Equal(["Reinforced concrete", "Screed", "Floor finish"], layers.Select(s => (string?)s!["label"]));
        await c.Call("updateFloor", new() { ["id"] = f, ["layers"] = new JsonArray(new JsonObject { ["material"] = "Oak", ["thickness"] = 0.3, ["core"] = true }) });
        Assert.Equal(0.3 * 58, await Q(c, f, "Qto_SlabBaseQuantities", "NetVolume"), 6);
    }

    [Fact]
    public async Task GableAndHipRoofsTakeARoofWindowAndMeasureTheirCovering()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var gable = (string)(await c.Call("addRoof", new() { ["points"] = House, ["style"] = "gable", ["attrs"] = new JsonObject { ["ridgeDirection"] = "x", ["pitch"] = 30 } }))!["id"]!;
        var hip = (string)(await c.Call("addRoof", new() { ["points"] = Pts([20, 0], [30, 0], [30, 6], [20, 6]), ["style"] = "hip" }))!["id"]!;
        // Over the eaves (overhang 0.5, gables 0.3), the slope's area is the plan's over cos 30°.
        Assert.Equal(10.6 * 7 / Math.Cos(Math.PI / 6), await Q(c, gable, "Qto_RoofBaseQuantities", "GrossArea"), 6);
        Assert.Equal(10.6, await Q(c, gable, "Qto_RoofBaseQuantities", "RidgeLength"), 6);
        Assert.Equal(11 * 7 - 7, await Q(c, hip, "Qto_RoofBaseQuantities", "RidgeLength") + 11 * 7 - 11, 6);
        await c.Call("updateRoof", new() { ["id"] = gable, ["openings"] = new JsonArray(new JsonObject { ["name"] = "RW1", ["x"] = 5, ["y"] = 1.5 }) });
        Assert.Equal(1, await Q(c, gable, "Zensaren_RoofOpeningQuantities", "RoofWindowCount"));
        Assert.True(await Q(c, gable, "Qto_RoofBaseQuantities", "NetArea") < await Q(c, gable, "Qto_RoofBaseQuantities", "GrossArea") - 0.8);
        // A dormer stands over its hole with a roof of its own, measured with the roof's covering.
        await c.Call("updateRoof", new() { ["id"] = hip, ["openings"] = new JsonArray(new JsonObject { ["name"] = "D1", ["kind"] = "dormer", ["x"] = 25, ["y"] = 1.5, ["width"] = 2, ["height"] = 1.5 }) });
        Assert.Equal(1, await Q(c, hip, "Zensaren_RoofDormerCoveringQuantities", "Count"));
        Assert.Equal(2 * 1.5 * Math.Cos(Math.PI / 6), await Q(c, hip, "Zensaren_RoofDormerCoveringQuantities", "GrossArea"), 6);
        Assert.Contains("does not stand over the roof", await c.Refused("updateRoof", new() { ["id"] = gable, ["openings"] = new JsonArray(new JsonObject { ["name"] = "RW2", ["x"] = 50, ["y"] = 1 }) }));
        // Each goes to IFC as the roof its shape makes.
        var ifc = (string)(await c.Call("export.ifc", new()))!["text"]!;
        Assert.Contains(".GABLE_ROOF.", ifc);
        Assert.Contains(".HIP_ROOF.", ifc);
        // Its build-up: the covering over the rafters and their battens.
        Assert.Equal(["EXTERIOR", "• tiles: 50 mm", "• Rafters and battens: 200 mm", "INTERIOR"], await BuildUp(c, gable));
        // Edges given for the first two only: the hip's east end a gable, its ridge running out to the verge (23 to 30.3).
        await c.Call("updateRoof", new() { ["id"] = hip, ["edges"] = JsonNode.Parse("""[{}, {"kind": "gable"}]""") });
        Assert.Equal(7.3, await Q(c, hip, "Qto_RoofBaseQuantities", "RidgeLength"), 6);
        // An empty list of openings takes the roof window out again.
        await c.Call("updateRoof", new() { ["id"] = gable, ["openings"] = new JsonArray() });
        Assert.Equal(await Q(c, gable, "Qto_RoofBaseQuantities", "GrossArea"), await Q(c, gable, "Qto_RoofBaseQuantities", "NetArea"), 6);
    }

    [Fact]
    public async Task AWallIsMovedCopiedAndMirroredWithItsWindow()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var w = (string)(await c.Call("addWall", new() { ["points"] = Pts([0, 0], [4, 0]), ["layers"] = new JsonArray(
            new JsonObject { ["material"] = "Brick", ["thickness"] = 0.2, ["core"] = true }, new JsonObject { ["material"] = "Plaster", ["thickness"] = 0.02 }) }))!["ids"]![0]!;
        var win = (string)(await c.Call("addWindow", new() { ["wallId"] = w, ["along"] = 1 }))!["id"]!;
        // Its window's body is sent again with the wall's, when the wall is changed or moved.
        await c.Call("updateWall", new() { ["id"] = w, ["end"] = new JsonArray(5, 0) });
        Assert.Contains(c.Diffs[^1]["render"]!.AsArray(), r => (string?)r!["nodeId"] == win);
        await c.Call("move", new() { ["ids"] = new JsonArray(w), ["by"] = new JsonArray(1, 2) });
        Assert.Contains(c.Diffs[^1]["render"]!.AsArray(), r => (string?)r!["nodeId"] == win && (string?)r["key"] == "body");
        var copy = (string)(await c.Call("move", new() { ["ids"] = new JsonArray(w), ["by"] = new JsonArray(0, 5), ["copy"] = true }))!["ids"]![0]!;
        await c.Call("move", new() { ["ids"] = new JsonArray(w), ["mirror"] = true, ["about"] = new JsonArray(10, 0) });
        Assert.Contains("goes nowhere", await c.Refused("move", new() { ["ids"] = new JsonArray(w) }));
        Assert.Contains("is not moved here", await c.Refused("move", new() { ["ids"] = new JsonArray("storey"), ["by"] = new JsonArray(1, 0) }));
        JsonObject Last(string id) => (JsonObject)c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).Last(n => (string?)n!["id"] == id)!["attrs"]!;
        Assert.Equal("[19,2]", Last(w)["start"]!.ToJsonString());
        Assert.True((bool)Last(w)["layerFlip"]!);
        Assert.Equal("[1,7]", Last(copy)["start"]!.ToJsonString());
        // The copy has a window of its own in it: its body is cut like the original's.
        Assert.Equal(await Q(c, w, "Qto_WallBaseQuantities", "NetVolume"), await Q(c, copy, "Qto_WallBaseQuantities", "NetVolume"), 9);
    }

    [Fact]
    public async Task DoorsAndWindowsAreTaggedInAPlanAndItsMarksShowTheirSizes()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var w = await House4(c);
        var door = (string)(await c.Call("addDoor", new() { ["wallId"] = w[0], ["along"] = 2 }))!["id"]!;
        var window = (string)(await c.Call("addWindow", new() { ["wallId"] = w[1], ["along"] = 3 }))!["id"]!;
        var view = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" }))!["id"]!;
        Assert.Contains("Which view", await c.Refused("tagOpenings", new() { ["viewId"] = door }));
        // The storey's own plan, by its id, is the plan made on it.
        Assert.Equal(2, (int)(await c.Call("tagOpenings", new() { ["viewId"] = "plan:storey" }))!["tagged"]!);
        Assert.Equal(0, (int)(await c.Call("tagOpenings", new() { ["viewId"] = view }))!["tagged"]!);
        var marks = (await c.Call("view.marks", new() { ["id"] = view }))!.AsArray().Where(m => m!["data"]?["marker"] is not null).ToList();
        JsonNode Of(string fill) => marks.Single(m => (string?)m!["data"]!["of"] == fill)!;
        // The door's line straddles its wall at its middle; its inner text writes width/height in cm.
        Assert.Equal("[2,0.75]", Of(door)["lines"]![0]!["a"]!.ToJsonString());
        Assert.Contains(Of(door)["texts"]!.AsArray(), t => (string?)t!["text"] == "90/210");
        Assert.Contains(Of(window)["texts"]!.AsArray(), t => (string?)t!["text"] == "sill 90");
        // A tag added on a door holds it where the door stands, so it moves.
        var tag = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = door }))!["id"]!;
        await c.Call("move", new() { ["ids"] = new JsonArray(tag), ["by"] = new JsonArray(2, 1) });
        Assert.Equal("[2,1]", c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).Last(n => (string?)n!["id"] == tag)!["attrs"]!["at"]!.ToJsonString());
    }

    [Fact]
    public async Task CornersRunThroughByTheirStyle()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        string[] last = [];
        async Task<(double, double)> Corner(string style)
        {
            var ids = (await c.Call("addWall", new() { ["points"] = Pts([0, 0], [4, 0], [4, 3]), ["thickness"] = 0.2, ["join"] = style }))!["ids"]!.AsArray();
            last = [.. ids.Select(x => (string)x!)];
            return (await Q(c, (string)ids[0]!, "Qto_WallBaseQuantities", "NetVolume"), await Q(c, (string)ids[1]!, "Qto_WallBaseQuantities", "NetVolume"));
        }
        // Standard: the first wall runs 0.1 past the corner, the second stops 0.1 short of it; a butt turns that round.
        Assert.Equal((4.1 * 0.6, 2.9 * 0.6), await Corner("standard"), Close);
        Assert.Equal((3.9 * 0.6, 3.1 * 0.6), await Corner("butt"), Close);
        Assert.Equal((4 * 0.6, 3 * 0.6), await Corner("mitre"), Close);
        // Mitred, both end on the line from the outer corner to the inner one.
        foreach (var id in last)
            Assert.Subset(Body(engine, id).Select(v => (Math.Round(v.X, 6), Math.Round(v.Y, 6))).ToHashSet(), new HashSet<(double, double)> { (4.1, -0.1), (3.9, 0.1) });
        // At a sharp corner the first wall's end lies along the second's outer face, 0.1·√5 ∓ 0.2 past the axis point.
        var sharp = (string)(await c.Call("addWall", new() { ["points"] = Pts([0, 10], [8, 10], [2, 13]), ["thickness"] = 0.2 }))!["ids"]![0]!;
        Assert.Subset(Body(engine, sharp).Select(v => (Math.Round(v.X, 4), Math.Round(v.Y, 4))).ToHashSet(), new HashSet<(double, double)> { (8.4236, 9.9), (8.0236, 10.1) });
        // Layered walls closed round: each layer turns the corner, the first wall's brick running out to the
        // outer corner, its insulation and core to the next wall's, and stopping at the last wall's.
        var layered = await House4(c, new() { ["layers"] = new JsonArray(new JsonObject { ["material"] = "Brick", ["thickness"] = 0.1 },
            new JsonObject { ["material"] = "Insulation", ["thickness"] = 0.1 }, new JsonObject { ["material"] = "Concrete", ["thickness"] = 0.2, ["core"] = true }) });
        var byLayer = (await c.Call("quantities", new() { ["id"] = layered[0] }))!.AsArray().Where(s => (string?)s!["name"] == "Zensaren_WallLayerQuantities");
        Assert.Equal([3.09, 3.03, 5.88], byLayer.Select(s => Math.Round((double)s!["quantities"]![2]!["value"]!, 6)));
        // A copy of a joined wall stands on its own: it is as long as its axis.
        var first = (string)(await c.Call("addWall", new() { ["points"] = Pts([0, 0], [4, 0], [4, 3]), ["thickness"] = 0.2 }))!["ids"]![1]!;
        var copy = (string)(await c.Call("move", new() { ["ids"] = new JsonArray(first), ["by"] = new JsonArray(20, 0), ["copy"] = true }))!["ids"]![0]!;
        Assert.Equal(3 * 0.6, await Q(c, copy, "Qto_WallBaseQuantities", "NetVolume"), 6);
        // Moved away from its corner, a joined wall keeps its own end.
        await c.Call("move", new() { ["ids"] = new JsonArray(first), ["by"] = new JsonArray(0, 5) });
        Assert.Equal(3 * 0.6, await Q(c, first, "Qto_WallBaseQuantities", "NetVolume"), 6);
        // An arc wall: a half circle of radius 2 over a 4 m chord, its body swept along the arc.
        var arc = (string)(await c.Call("addWall", new() { ["points"] = Pts([30, 0], [34, 0]), ["arcs"] = new JsonArray(2), ["thickness"] = 0.2 }))!["ids"]![0]!;
        Assert.Equal(2 * Math.PI, await Q(c, arc, "Qto_WallBaseQuantities", "Length"), 6);
        Assert.Equal(2 * Math.PI * 0.2 * 3, await Q(c, arc, "Qto_WallBaseQuantities", "NetVolume"), 2);
        // A window clicked on the arc's middle stands π round it and a door past the chord's 4 m fits: both cut the arc.
        await c.Call("addWindow", new() { ["wallId"] = arc, ["x"] = 32, ["y"] = 2.05, ["width"] = 0.6, ["height"] = 1, ["sill"] = 1 });
        Assert.Equal(Math.PI, (double)c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).Last(n => (string?)n!["class"] == "IfcOpeningElement")!["attrs"]!["along"]!, 6);
        await c.Call("addDoor", new() { ["wallId"] = arc, ["along"] = 5.5, ["width"] = 0.9, ["height"] = 2.1 });
        Assert.Equal(2 * Math.PI * 0.2 * 3 - (0.6 + 0.9 * 2.1) * 0.2, await Q(c, arc, "Qto_WallBaseQuantities", "NetVolume"), 2);
        // Its plan cut (the IFC's plan annotation) breaks at both as a straight wall's does, where the window's box crosses its faces.
        var cut = engine.Hub.Session.Geometry(arc)!.Plan;
        Assert.Equal((3, 31.7), (cut.Count, Math.Round(cut[0].Points.Max(p => p.X), 6)));
        Assert.Contains("at most half its chord", await c.Refused("addWall", new() { ["points"] = Pts([30, 0], [34, 0]), ["arcs"] = new JsonArray(3) }));
        Assert.Contains("no corner style", await c.Refused("addWall", new() { ["points"] = Pts([0, 0], [4, 0]), ["join"] = "glued" }));
        Assert.Contains("shorter than", await c.Refused("addWall", new() { ["points"] = Pts([0, 0], [0.001, 0]) }));
    }

    static readonly IEqualityComparer<(double, double)> Close = EqualityComparer<(double, double)>.Create((a, b) => Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6);

    [Fact]
    public void LayersAreLaidAcrossAWallAndDownFromAFloorsTop()
    {
        var type = new Entity("t", "IfcWallType", "T", new JsonObject
        {
            ["layers"] = new JsonArray(new JsonObject { ["material"] = "m1", ["name"] = "Brick", ["thickness"] = 0.2, ["core"] = true }, new JsonObject { ["material"] = "m2", ["name"] = "Plaster", ["thickness"] = 0.02 }),
        });
        ModelData With(JsonObject attrs) => ModelData.Empty.Put(type).Put(new Entity("e", "IfcWall", "W", attrs)).Put(new Relation("r", "IfcRelDefinesByType", "t", ["e"]));
        var across = LayerSets.BandsOf(With(new() { ["layerAxis"] = "AXIS2" }), "e")!;
        Assert.Equal([(0, -0.11, 0.09), (1, 0.09, 0.11)], across.Select(b => (b.Index, Math.Round(b.From, 9), Math.Round(b.To, 9))));
        var flipped = LayerSets.BandsOf(With(new() { ["layerAxis"] = "AXIS2", ["layerFlip"] = true }), "e")!;
        Assert.Equal([1, 0], flipped.Select(b => b.Index));
        var down = LayerSets.BandsOf(With(new() { ["layerAxis"] = "AXIS3" }), "e")!;
        Assert.Equal([(0, -0.2, 0.0), (1, -0.22, -0.2)], down.OrderBy(b => b.Index).Select(b => (b.Index, Math.Round(b.From, 9), Math.Round(b.To, 9))));
        Assert.Null(LayerSets.BandsOf(ModelData.Empty.Put(new Entity("e", "IfcWall", "W", [])), "e"));
        Assert.Contains("one core at most", Assert.Throws<CommandException>(() => LayerSets.Validate([new("A", 0.1, true), new("B", 0.1, true)], "A wall type")).Message);
        // A layer's span in height: its own bottom and top within the wall's, carried down and up by its extents.
        Assert.Equal((0.5, 3.0), Walls.LayerSpan(new Walls.Band(0, 1, "", "", Z0: 0.5), 3));
        Assert.Equal((-0.2, 3.1), Walls.LayerSpan(new Walls.Band(0, 1, "", ""), 3, 0.2, 0.1));
        Assert.Null(Walls.LayerSpan(new Walls.Band(0, 1, "", "", Z0: 3), 3));
    }

    [Fact]
    public void AFloorsOutlineIsCheckedAndTurnedAnticlockwise()
    {
        var ring = Slabs.CheckContour([new(0, 0), new(0, 0), new(0, 5), new(5, 5), new(5, 0), new(0, 0)]);
        Assert.Equal(4, ring.Count);
        Assert.True(Polygon2.SignedArea(ring) > 0);
        Assert.Contains("three corners", Assert.Throws<CommandException>(() => Slabs.CheckContour([new(0, 0), new(1, 0), new(0, 0)])).Message);
        Assert.Contains("encloses nothing", Assert.Throws<CommandException>(() => Slabs.CheckContour([new(0, 0), new(1, 0), new(2, 0)])).Message);
        // A floor of no type is one slab of its thickness (0.2 m where it has none) under its top.
        var bare = new Entity("s", "IfcSlab", "S", new JsonObject { ["contour"] = Pts([0, 0], [4, 0], [4, 5], [0, 5]) });
        Assert.Equal(4, Measure.Volume(Slabs.Geometry(bare, ModelData.Empty.Put(bare)).Parts.Single().Solid), 9);
        // Extents move a floor layer's edges out (or in); too far in leaves no outline.
        var square = new List<Vec2> { new(0, 0), new(4, 0), new(4, 4), new(0, 4) };
        var moved = LayerExtents.SlabContour(square, [new(0, "edge", 0, 0.5, false)], 0, x => x.Offset)!;
        Assert.Equal(new Vec2(0, -0.5), moved[0]);
        Assert.Null(LayerExtents.SlabContour(square, [new(0, "outline", null, -3, false)], 0, x => x.Offset));
    }

    [Fact]
    public void RoofsSolveOverConvexOutlinesOnly()
    {
        var rect = new List<Vec2> { new(0, 0), new(10, 0), new(10, 6), new(0, 6) };
        var hip = RoofSolver.Solve(rect, [.. Enumerable.Repeat(new EdgeRule(EdgeKind.Eave, 45, 0), 4)], null);
        Assert.Equal(4, hip.Planes.Count);
        Assert.Equal(4, hip.Lines.Where(l => l.Kind == LineKind.Ridge).Sum(l => l.Length), 6);
        Assert.Equal(3, hip.Lines.Max(l => Math.Max(l.A.Z, l.B.Z)), 6);
        // A clockwise outline solves the same, its rules turned with it.
        var cw = RoofSolver.Solve([.. rect.AsEnumerable().Reverse()], [new(EdgeKind.Gable, 30, 0), new(EdgeKind.Eave, 30, 0), new(EdgeKind.Gable, 30, 0), new(EdgeKind.Eave, 30, 0)], null);
        Assert.Equal(2, cw.Planes.Count);
        Assert.Equal(2, cw.Gables.Count);
        Assert.Equal(["Eave", "Gable", "Eave", "Gable"], Roof.Kinds("gable", rect, "x").Select(k => k.ToString()));
        // A mansard: steep planes up to its break a metre in, a hip over the break.
        var mansard = RoofSolver.Solve(rect, [.. Enumerable.Repeat(new EdgeRule(EdgeKind.Eave, 60, 0), 4)], new Mansard(30, Math.Tan(Math.PI / 3)));
        Assert.Equal(8, mansard.Planes.Count);
        Assert.Equal(2 * (8 + 4), mansard.Lines.Where(l => l.Kind == LineKind.Break).Sum(l => l.Length), 6);
        Assert.Equal(4, mansard.Lines.Where(l => l.Kind == LineKind.Ridge).Sum(l => l.Length), 6);
        Assert.Throws<ArgumentException>(() => RoofSolver.Solve(rect, [.. Enumerable.Repeat(new EdgeRule(EdgeKind.Eave, 60, 0), 4)], new Mansard(30, 3 * Math.Tan(Math.PI / 3))));
        // A barrel vault: a 1.5 m rise over a 6 m span (radius 3.75 m), its facets no more than 7.5° each.
        var vault = RoofSolver.SolveBarrel(rect, [new(EdgeKind.Eave, 30, 0), new(EdgeKind.Gable, 30, 0), new(EdgeKind.Eave, 30, 0), new(EdgeKind.Gable, 30, 0)], 1.5, 7.5);
        Assert.NotNull(vault.Arc);
        Assert.Equal(10 * 3.75 * 2 * Math.Asin(0.8), vault.Planes.Sum(p => VecMath.NewellNormal(p.Points).Length), 1);
        Assert.Equal(1.5, vault.Planes.Max(p => p.Points.Max(q => q.Z)), 6);
        Assert.Contains("at most half its span", RoofSolver.BarrelProblem(rect, [new(EdgeKind.Eave, 30, 0), new(EdgeKind.Gable, 30, 0), new(EdgeKind.Eave, 30, 0), new(EdgeKind.Gable, 30, 0)], 4));
        var ell = new List<Vec2> { new(0, 0), new(10, 0), new(10, 10), new(5, 10), new(5, 5), new(0, 5) };
        Assert.Contains("re-entrant", RoofSolver.Problem(ell, [.. Enumerable.Repeat(new EdgeRule(EdgeKind.Eave, 30, 0.5), 6)]));
        Assert.Contains("at least one eave", RoofSolver.Problem(rect, [.. Enumerable.Repeat(new EdgeRule(EdgeKind.Gable, 30, 0.5), 4)]));
    }

    [Fact]
    public async Task OpeningsKeepClearOfEachOtherAndUnderTheWallsTop()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var w = (string)(await c.Call("addWall", new() { ["points"] = Pts([0, 0], [6, 0]), ["height"] = 2.5 }))!["ids"]![0]!;
        await c.Call("addDoor", new() { ["wallId"] = w, ["along"] = 1 });
        Assert.Contains("runs into", await c.Refused("addWindow", new() { ["wallId"] = w, ["along"] = 1.5 }));
        Assert.Contains("above the wall's top", await c.Refused("addWindow", new() { ["wallId"] = w, ["along"] = 4, ["sill"] = 1.5 }));
        Assert.Contains("no such door or window type", await c.Refused("addDoor", new() { ["wallId"] = w, ["along"] = 4, ["typeId"] = w }));
        var win = (string)(await c.Call("addWindow", new() { ["wallId"] = w, ["along"] = 4, ["flipSide"] = true }))!["id"]!;
        var sets = (await c.Call("quantities", new() { ["id"] = win }))!.AsArray();
        Assert.Equal(1.44, (double)sets[0]!["quantities"]![2]!["value"]!, 6);
    }
}
