/*
 * Tests the site tools in two ways. The first six tests each start their own engine, connect one
 * client and drive it by command name. They check the replies and the refusal messages, and they
 * check the diffs collected on the client, so no state carries over between tests. The last three
 * tests call the triangulation, outline and LandXML code directly, with small inputs whose results
 * can be worked out by hand.
 */
using System.Text.Json.Nodes;
using Zensaren.Civil;
using Zensaren.Geometry;
using Zensaren.Platform;
using static Zensaren.Tests.Engine;

namespace Zensaren.Tests;

/// Civil's jobs through the engine as the start joins it, then the rules they rest on.
public class CivilTests
{

    /// <summary>
    /// Looks up a quantity set by its name, then a quantity in it by name, and returns that
    /// quantity's value. First throws if either name is missing, so a wrong set or quantity name
    /// fails the test here.
    /// </summary>
    static double Quantity(JsonNode sets, string set, string name) =>
        (double)sets.AsArray().First(s => (string?)s!["name"] == set)!["quantities"]!.AsArray().First(q => (string?)q!["name"] == name)!["value"]!;

    /// <summary>
    /// Four corners of a 20 by 20 square with heights 10, 11, 13 and 12, plus a centre peak of 14
    /// at (10,10). Each use takes a DeepClone because a JsonNode can belong to only one parent.
    /// </summary>
    static readonly JsonArray Hill = Pts([0, 0, 10], [20, 0, 11], [20, 20, 13], [0, 20, 12], [10, 10, 14]);

    [Fact]
    public async Task ATerrainFromPointsOrSurveyTextAnswersItsGroundHeight()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // Three points on one line span no area, so they are refused.
        Assert.Contains("not in a line", await c.Refused("addTerrain", new() { ["points"] = Pts([0, 0, 1], [1, 1, 1], [2, 2, 1]) }));
        var id = (string)(await c.Call("addTerrain", new() { ["points"] = Hill.DeepClone() }))!["id"]!;
        // The centre is the Hill's own point at height 14, so the answer is exact.
        Assert.Equal(14, (double)(await c.Call("civil.elevationAt", new() { ["id"] = id, ["x"] = 10, ["y"] = 10 }))!, 9);
        // (50,10) lies outside the points' hull, and there the reply is null rather than a height.
        Assert.Null(await c.Call("civil.elevationAt", new() { ["id"] = id, ["x"] = 50, ["y"] = 10 }));
        // The datum moves every height: they are kept above it.
        await c.Call("updateTerrain", new() { ["id"] = id, ["datum"] = 10 });
        // 14 above a datum of 10 reads as 4.
        Assert.Equal(4, (double)(await c.Call("civil.elevationAt", new() { ["id"] = id, ["x"] = 10, ["y"] = 10 }))!, 9);
        // Three point lines and one line starting with '#'. Only the three points are counted.
        var survey = (await c.Call("addTerrain", new() { ["text"] = "P1 100 100 5\nP2 110 100 6\n# note\nP3 105 110 7\n" }))!;
        Assert.Equal(3, (int)survey["points"]!);
        // The terrain came with its body, drawn in the change sent to the client.
        Assert.Contains(c.Diffs, d => d["render"]!.AsArray().Any(r => (string?)r!["nodeId"] == id));
    }

    [Fact]
    public async Task ATerrainExportedAsLandXmlComesBackWhenImported()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // The export takes its file name from this name, giving "Hill.xml".
        await c.Call("addTerrain", new() { ["points"] = Hill.DeepClone(), ["name"] = "Hill" });
        var xml = (await c.Call("landXml"))!;
        Assert.Equal("Hill.xml", (string?)xml["name"]);
        var ids = (await c.Call("importLandXml", new() { ["text"] = (string)xml["text"]! }))!["ids"]!.AsArray();
        var back = (string)ids.Single()!;
        // (20,20) is a Hill corner at 13. The looser six-place tolerance allows for the text round
        // trip.
        Assert.Equal(13, (double)(await c.Call("civil.elevationAt", new() { ["id"] = back, ["x"] = 20, ["y"] = 20 }))!, 6);
        // An unclosed root element is refused.
        Assert.Contains("Not a LandXML file", await c.Refused("importLandXml", new() { ["text"] = "<LandXML>" }));
    }

    [Fact]
    public async Task AFlatTerrainIsSculptedSpottedAndGivenAParcelAndBreaklines()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // A rectangle only 0.2 wide is refused by the half-metre limit.
        Assert.Contains("half a metre", await c.Refused("addFlatTerrain", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 0.2, ["y2"] = 20 }));
        var id = (string)(await c.Call("addFlatTerrain", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 20, ["y2"] = 20, ["elevation"] = 5 }))!["id"]!;
        async Task<double> At(double x, double y) => (double)(await c.Call("civil.elevationAt", new() { ["id"] = id, ["x"] = x, ["y"] = y }))!;
        // The kind must be one of the listed words; "dig" is not.
        Assert.Contains("raise, lower", await c.Refused("sculpt", new() { ["x"] = 10, ["y"] = 10, ["kind"] = "dig" }));
        // The stroke gives no terrain id. It lifts the 5 m ground at (10,10) by up to 2, so the
        // height there must end above 6.
        Assert.Equal(1, (int)(await c.Call("sculpt", new() { ["x"] = 10, ["y"] = 10, ["kind"] = "raise", ["radius"] = 6, ["amount"] = 2 }))!["strokes"]!);
        Assert.True(await At(10, 10) > 6);
        // Clearing only the last stroke brings the ground back to 5.
        await c.Call("clearSculpt", new() { ["id"] = id, ["last"] = true });
        Assert.Equal(5, await At(10, 10), 9);
        Assert.Equal(1, (int)(await c.Call("addSpot", new() { ["x"] = 4, ["y"] = 4 }))!["count"]!);
        // The point is 0.1 away from the spot, not on it. The call only has to succeed.
        await c.Call("removeSpot", new() { ["id"] = id, ["x"] = 4.1, ["y"] = 4 });
        // The parcel is a 10 by 10 square from 2 to 12, so its area is 100.
        Assert.Equal(100, (double)(await c.Call("setParcel", new() { ["points"] = Pts([2, 2], [12, 2], [12, 12], [2, 12]) }))!["area"]!, 6);
        Assert.Contains("encloses an area", await c.Refused("setParcel", new() { ["points"] = Pts([2, 2], [12, 2]) }));
        Assert.Contains("two points", await c.Refused("setBreakline", new() { ["id"] = id, ["points"] = Pts([0, 10, 7]) }));
        await c.Call("setBreakline", new() { ["id"] = id, ["points"] = Pts([0, 10, 7], [20, 10, 7]) });
        // The breakline at height 7 runs through (10,10) along y = 10, so the ground there takes
        // its height.
        Assert.Equal(7, await At(10, 10), 9);
        // Removing breakline 0 brings the flat height of 5 back.
        await c.Call("setBreakline", new() { ["id"] = id, ["remove"] = 0 });
        Assert.Equal(5, await At(10, 10), 9);
        var q = (await c.Call("quantities", new() { ["id"] = id }))!;
        Assert.Equal(100, Quantity(q, "Zensaren_TerrainQuantities", "ParcelArea"), 6);
    }

    [Fact]
    public async Task APlatformCutsAndFillsItsTerrainAndItsOutlineIsEdited()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var terrain = (string)(await c.Call("addTerrain", new() { ["points"] = Hill.DeepClone() }))!["id"]!;
        Assert.Contains("encloses an area", await c.Refused("addPlatform", new() { ["points"] = Pts([5, 5], [15, 5]) }));
        var pad = (string)(await c.Call("addPlatform", new() { ["points"] = Pts([5, 5], [15, 5], [15, 15], [5, 15]), ["elevation"] = 12 }))!["id"]!;
        var q = (await c.Call("quantities", new() { ["id"] = terrain }))!;
        // The pad at 12 sits under the Hill's centre peak of 14, so some ground must be cut.
        double cut = Quantity(q, "Zensaren_TerrainQuantities", "CutVolume"), fill = Quantity(q, "Zensaren_TerrainQuantities", "FillVolume");
        Assert.True(cut > 10 && fill >= 0, $"cut {cut}, fill {fill}");
        // At 20 the pad is above all of the Hill, whose highest point is 14. That needs at least
        // 100 m² × 6 m = 600 of fill and no cut.
        await c.Call("updatePlatform", new() { ["id"] = pad, ["elevation"] = 20 });
        q = (await c.Call("quantities", new() { ["id"] = terrain }))!;
        Assert.Equal(0, Quantity(q, "Zensaren_TerrainQuantities", "CutVolume"), 6);
        Assert.True(Quantity(q, "Zensaren_TerrainQuantities", "FillVolume") > 500);

        // The point (30,7) falls outside the 5..15 pad, so the hole is refused.
        Assert.Contains("inside", await c.Refused("addOutlineHole", new() { ["id"] = pad, ["points"] = Pts([7, 7], [30, 7], [30, 9]) }));
        // No id is passed here.
        await c.Call("addOutlineHole", new() { ["points"] = Pts([7, 7], [9, 7], [9, 9], [7, 9]) });
        // The pad has only one hole, so hole 3 does not exist.
        Assert.Contains("Which hole", await c.Refused("removeOutlineHole", new() { ["id"] = pad, ["hole"] = 3 }));
        await c.Call("removeOutlineHole", new() { ["id"] = pad, ["hole"] = 0 });
        // Rounding replaces one corner with two points, and so does the chamfer. The four corners
        // become the six contour points checked below.
        await c.Call("roundCorner", new() { ["id"] = pad, ["index"] = 0, ["radius"] = 2 });
        await c.Call("chamferCorner", new() { ["id"] = pad, ["index"] = 3, ["distance"] = 1 });
        await c.Call("setEdgeArc", new() { ["id"] = pad, ["index"] = 2, ["rise"] = -1 });
        // Index 40 is past every corner.
        Assert.Contains("Which corner", await c.Refused("roundCorner", new() { ["id"] = pad, ["index"] = 40, ["radius"] = 1 }));
        // Taken from the last diff that carries the pad, so the attrs show its latest state.
        var attrs = c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).Last(n => (string?)n!["id"] == pad)!["attrs"]!;
        Assert.Equal(6, attrs["contour"]!.AsArray().Count);
        // There is one arc entry for each contour point, six in all.
        Assert.Equal(6, attrs["arcs"]!.AsArray().Count);
    }

    [Fact]
    public async Task SiteElementsAreMadeChangedAndMeasured()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var terrain = (string)(await c.Call("addFlatTerrain", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 30, ["y2"] = 30, ["elevation"] = 2 }))!["id"]!;
        // Two equal points make no line, so the path is refused.
        Assert.Contains("two points", await c.Refused("addPath", new() { ["points"] = Pts([1, 1], [1, 1]) }));
        var ditch = (string)(await c.Call("addDitch", new() { ["points"] = Pts([2, 25], [28, 25]) }))!["id"]!;
        await c.Call("updateDitch", new() { ["id"] = ditch, ["depth"] = 1 });
        // A terrain id is refused by the ditch command.
        Assert.Contains("no such ditch", await c.Refused("updateDitch", new() { ["id"] = terrain }));
        var path = (string)(await c.Call("addPath", new() { ["points"] = Pts([2, 15], [28, 15]), ["kerb"] = true }))!["id"]!;
        await c.Call("updatePath", new() { ["id"] = path, ["width"] = 2 });
        var wall = (string)(await c.Call("addRetainingWall", new() { ["points"] = Pts([2, 5], [28, 5]), ["height"] = 1.5 }))!["id"]!;
        await c.Call("updateRetainingWall", new() { ["id"] = wall, ["side"] = "right" });
        var zone = (string)(await c.Call("addPlanting", new() { ["points"] = Pts([2, 8], [12, 8], [12, 12], [2, 12]), ["density"] = 50, ["seed"] = 3 }))!["id"]!;
        await c.Call("updatePlanting", new() { ["id"] = zone, ["density"] = 100 });
        var tree = (string)(await c.Call("addPlanting", new() { ["x"] = 20, ["y"] = 10, ["species"] = new JsonArray("Oak") }))!["id"]!;
        // A road split in two: its second piece starts at the road's start station plus the split's station.
        var road = (string)(await c.Call("addRoad", new() { ["points"] = Pts([2, 20], [28, 20]), ["stationStart"] = 100 }))!["id"]!;
        var second = (string)(await c.Call("split", new() { ["id"] = road, ["at"] = new JsonArray(12, 20) }))!["ids"]![1]!;
        // The road is 26 long from station 100. Splitting it at x = 12 starts the second piece at
        // 110, so station 105 lies outside the piece and is refused.
        Assert.Contains("from station 110 to 126", await c.Refused("view.create", new() { ["kind"] = "section", ["across"] = second, ["station"] = 105 }));

        // The path is 26 long and 2 wide, so its gross area is 52.
        Assert.Equal(52, Quantity((await c.Call("quantities", new() { ["id"] = path }))!, "Qto_PavementBaseQuantities", "GrossArea"), 6);
        // The wall runs 26 m, from x = 2 to 28.
        Assert.Equal(26, Quantity((await c.Call("quantities", new() { ["id"] = wall }))!, "Qto_WallBaseQuantities", "Length"), 6);
        // The zone is 10 by 4, or 40 m². With density 100 it holds 40 plants.
        Assert.Equal(40, Quantity((await c.Call("quantities", new() { ["id"] = zone }))!, "Zensaren_PlantingQuantities", "Count"));
        // The ditch and the path are dug out of the terrain: its cut is theirs.
        var t = (await c.Call("quantities", new() { ["id"] = terrain }))!;
        // The lower bound is built from the ditch's 26 m length and 1 m depth.
        Assert.True(Quantity(t, "Zensaren_TerrainQuantities", "CutVolume") > 26 * 0.4 * 1);
        // So is the split road's second piece, as the road was.
        Assert.Contains(t.AsArray(), s => (string?)s!["key"] == $"pad:{second}");
        // The storey's plan draws them by their plan lines: the path's edge 1 m off its line, the road's 3.5 m, the oak's crown 5 m round its point.
        var seen = (await c.Call("view.drawing", new() { ["storeyId"] = "storey" }))!["pens"]!.AsArray().SelectMany(p => p!["segments"]!.AsArray()).Select(s => s!.ToJsonString()).ToList();
        // Each segment is compared as JSON text. The path's edge at y = 16 is half its 2 m width
        // off y = 15, and the road's is 23.5.
        Assert.All(new[] { "[2,16],[28,16]", "[2,23.5]", "[25,10]" }, x => Assert.Contains(seen, s => s.Contains(x)));
        // Each new element must have been sent to the client with a body.
        foreach (var id in new[] { path, wall, zone, tree })
            Assert.Contains(c.Diffs, d => d["render"]!.AsArray().Any(r => (string?)r!["nodeId"] == id));
    }

    [Fact]
    public async Task TheAnalysisLegendAndThePlanMarksOfATerrain()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var terrain = (string)(await c.Call("addTerrain", new() { ["points"] = Hill.DeepClone() }))!["id"]!;
        await c.Call("addPlatform", new() { ["points"] = Pts([5, 5], [15, 5], [15, 15], [5, 15]), ["elevation"] = 12, ["name"] = "Pad" });
        var legend = (await c.Call("analysis", new() { ["id"] = terrain, ["kind"] = "slope" }))!;
        // The slope bands together cover the Hill's whole 20 by 20 plan, which is 400.
        Assert.Equal(400, legend["bands"]!.AsArray().Sum(b => (double)b!["area"]!), 6);
        // With no kind given, the analysis answers null.
        Assert.Null(await c.Call("analysis", new() { ["id"] = terrain }));
        Assert.Contains("no such terrain", await c.Refused("analysis", new() { ["id"] = "nothing" }));
        var marks = (await c.Call("view.marks"))!.AsArray();
        var texts = marks.Where(m => (string?)m!["element"] == terrain).SelectMany(m => m!["texts"]!.AsArray()).Select(t => (string?)t!["text"]).ToList();
        // The platform's mark joins its name with its height of 12.
        Assert.Contains("Pad +12.00", texts);
        Assert.Contains("+12.50", texts);
        // A terrain too steep for contours at its interval still marks its parcel.
        var steep = (string)(await c.Call("addTerrain", new() { ["points"] = Pts([100, 0, 0], [140, 0, 0], [120, 40, 300]), ["interval"] = 0.05 }))!["id"]!;
        await c.Call("setParcel", new() { ["terrainId"] = steep, ["points"] = Pts([110, 5], [130, 5], [120, 20]) });
        Assert.Contains((await c.Call("view.marks"))!.AsArray(), m => (string?)m!["element"] == steep && m["texts"]!.ToJsonString().Contains("S = "));
        // A plan that hides the site's layer marks neither the terrain nor its platform.
        var bare = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey", ["layers"] = new JsonArray("site") }))!["id"]!;
        // The view is made with only the site layer listed, and it gives no marks for the terrain.
        Assert.DoesNotContain((await c.Call("view.marks", new() { ["id"] = bare }))!.AsArray(), m => (string?)m!["element"] == terrain);
        // Hiding the terrain by its id leaves it out of the marks as well.
        Assert.DoesNotContain((await c.Call("view.marks", new() { ["hide"] = new JsonArray(terrain) }))!.AsArray(), m => (string?)m!["element"] == terrain);
    }

    [Fact]
    public void DelaunayKeepsEmptyCirclesTakesDuplicatesOnceAndForcesBreaklines()
    {
        // Points 4 and 5 stand at the same (5,4) with different heights.
        var pts = new List<Vec3> { new(0, 0, 0), new(10, 0, 0), new(10, 10, 0), new(0, 10, 0), new(5, 4, 1), new(5, 4, 3), new(2, 7, 0) };
        var tin = Tin.Delaunay(pts, []);
        // The later duplicate, index 5, is left out of every triangle.
        Assert.DoesNotContain(tin.Triangles, t => t.A == 5 || t.B == 5 || t.C == 5);
        // Every triangle winds counter-clockwise in plan.
        Assert.All(tin.Triangles, t => Assert.True(Vec2.Cross(pts[t.B].Xy - pts[t.A].Xy, pts[t.C].Xy - pts[t.A].Xy) > 0));
        // The triangles together cover the 10 by 10 hull exactly.
        Assert.Equal(100, tin.Triangles.Sum(t => Vec2.Cross(pts[t.B].Xy - pts[t.A].Xy, pts[t.C].Xy - pts[t.A].Xy) / 2), 6);
        var forced = Tin.Delaunay(pts, [(0, 2)]);
        // With the breakline (0,2) forced in, corners 0 and 2 share a triangle.
        Assert.Contains(forced.Triangles, t => new[] { t.A, t.B, t.C }.Contains(0) && new[] { t.A, t.B, t.C }.Contains(2));
        // The points lie on one plan line, whatever their heights.
        Assert.False(Tin.Spans([new(0, 0, 0), new(1, 1, 5), new(3, 3, 2)]));
        // The header and the "bad" line are dropped. In "7 4 5 6 kerb" the leading 7 is skipped
        // and so is the trailing word.
        Assert.Equal([new Vec3(1, 2, 3), new Vec3(4, 5, 6)], Tin.ParseSurveyPoints("x y z\n1 2 3\n7 4 5 6 kerb\nbad"));
    }

    [Fact]
    public void OutlinesAreCheckedTurnedAndRounded()
    {
        // This square runs clockwise, and rise 1 sits on its edge 1.
        Vec2[] cw = [new(0, 0), new(0, 10), new(10, 10), new(10, 0)];
        var (built, rises) = ArcOutline.Check(cw, [0, 1, 0, 0], "A platform");
        // Check hands the outline back counter-clockwise.
        Assert.True(Polygon2.SignedArea(built) > 0);
        // The arc on the edge (0,10)→(10,10) now runs the other way and bulges to the other side.
        int i = built.ToList().IndexOf(new Vec2(10, 10));
        Assert.Equal(-1, rises![i]);
        // This outline crosses itself and is refused.
        Assert.Throws<CommandException>(() => ArcOutline.Check([new(0, 0), new(10, 10), new(10, 0), new(0, 10)], null, "A platform"));
        var (rounded, r) = ArcOutline.Fillet([new(0, 0), new(10, 0), new(10, 10), new(0, 10)], null, 0, 2);
        // The fillet at corner 0 puts its first point 2 along the edge coming in from (0,10), and
        // its second point 2 along the edge going out to (10,0).
        Assert.Equal(0, (rounded[0] - new Vec2(0, 2)).Length, 9);
        Assert.Equal(0, (rounded[1] - new Vec2(2, 0)).Length, 9);
        // A quarter circle of radius 2 replaces the corner: the area loses (1 - π/4)·4.
        Assert.Equal(100 - (4 - Math.PI), ArcOutline.SignedArea(rounded, r), 9);
        // A chamfer of 12 is longer than the 10 m sides.
        Assert.Throws<CommandException>(() => ArcOutline.Chamfer([new(0, 0), new(10, 0), new(10, 10), new(0, 10)], null, 0, 12));
    }

    [Fact]
    public void LandXmlSurfacesAreReadNorthingFirstInTheirUnit()
    {
        const string xml = """
            <LandXML><Units><Imperial linearUnit="foot"/></Units><Surfaces><Surface name="S"><Definition><Pnts>
            <P id="1">10 0 1</P><P id="2">0 10 1</P><P id="3">10 10 x</P><P id="4">20 20 2</P><P id="5">1 2</P>
            </Pnts><Faces><F>1 2 4</F></Faces></Definition></Surface><Surface name="thin"><Definition><Pnts><P>1 1 1</P></Pnts></Definition></Surface></Surfaces></LandXML>
            """;
        // The "thin" surface has one point and no faces, and it is not returned.
        var s = LandXml.Surfaces(xml).Single();
        // Point 3 has a non-numeric height and point 5 only two numbers, so three points remain.
        Assert.Equal(3, s.Points.Count);
        // Each point is read northing first, so "0 10 1" lands at x = 0, y = 10 ft. Feet are
        // turned into metres at 0.3048.
        Assert.Equal(new Vec3(0, 10 * 0.3048, 0.3048), s.Points[0]);
        Assert.Equal(1, s.Faces);
    }
}
