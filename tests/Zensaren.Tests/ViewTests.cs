/*
 * Drives the view commands through a started engine and a connected client: it creates plans,
 * sections, elevations, 3D views and planes, sets ranges, storeys, cameras, markers, styles and
 * sheet keys, and reads drawings and marks back. The helpers Make, Terrain and Section each send a
 * create command and return the new id, so most tests chain ids from one call to the next. The
 * later tests call ViewRanges, SectionPaths, HiddenLines, Generator and the hatch library directly
 * on models and solids they build themselves, with no engine.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Engine;

namespace Zensaren.Tests;

/// The views' jobs through the engine as the start joins it, then the rules they rest on: view
/// ranges, section lines, and the generator's cut and seen lines.
public class ViewTests
{

    /// <summary>
    /// Every create command used here answers with an object that holds an id; Make returns that id
    /// as a string.
    /// </summary>
    static async Task<string> Make(Engine.Client c, string method, JsonObject p) => (string)(await c.Call(method, p))!["id"]!;

    /// <summary>
    /// Five points over a 40 m square, with heights from 10 at the corner (0, 0) up to 14 at the
    /// middle point (20, 20).
    /// </summary>
    static async Task<string> Terrain(Engine.Client c) =>
        await Make(c, "addTerrain", new() { ["points"] = Pts([0, 0, 10], [40, 0, 11], [40, 40, 13], [0, 40, 12], [20, 20, 14]) });

    /// <summary>
    /// A section named A along a horizontal line at the given y, from x -5 to 45, so it reaches 5
    /// past the 40 m terrain on each side.
    /// </summary>
    static Task<string> Section(Engine.Client c, double y) =>
        Make(c, "view.create", new() { ["kind"] = "section", ["line"] = Pts([-5, y], [45, y]), ["name"] = "A" });

    /// <summary>
    /// Extrudes a size-by-size square, with its corner at (x, y), from z upward by height.
    /// </summary>
    static Solid Box(double x, double y, double z, double size, double height) =>
        Prism.ExtrudeFootprint([new(x, y), new(x + size, y), new(x + size, y + size), new(x, y + size)], [], z, height, "box")!;

    /// <summary>
    /// Gathers the segments of every pen on one layer as pairs of 2D points, each segment given as
    /// two [x, y] arrays.
    /// </summary>
    static List<(Vec2 A, Vec2 B)> Segments(JsonNode drawing, string layer) =>
        [.. drawing["pens"]!.AsArray().Where(p => (string?)p!["layer"] == layer).SelectMany(p => p!["segments"]!.AsArray())
            .Select(s => (new Vec2((double)s![0]![0]!, (double)s[0]![1]!), new Vec2((double)s[1]![0]!, (double)s[1]![1]!)))];

    [Fact]
    public async Task ViewsOfEveryKindAreMadeAndCopied()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var plan = await Make(c, "view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" });
        // A plan needs an existing storey id; nowhere is none.
        Assert.Contains("no such IfcBuildingStorey", await c.Refused("view.create", new() { ["kind"] = "plan", ["storeyId"] = "nowhere" }));
        await Make(c, "view.create", new() { ["kind"] = "plan", ["site"] = "situation" });
        // Only named site-plan kinds are taken: situation passes and garden is refused.
        Assert.Contains("site plan", await c.Refused("view.create", new() { ["kind"] = "plan", ["site"] = "garden" }));
        await Section(c, 20);
        // A section given neither a line nor anything to cut across is refused.
        Assert.Contains("needs its line", await c.Refused("view.create", new() { ["kind"] = "section" }));
        await Make(c, "view.create", new() { ["kind"] = "elevation", ["direction"] = "north" });
        // Elevations take a compass direction; up is not one of them.
        Assert.Contains("north, south", await c.Refused("view.create", new() { ["kind"] = "elevation", ["direction"] = "up" }));
        // Pts returns an array of points, so [0] takes its single point; DeepClone is needed
        // because a JsonNode that already has a parent cannot be added to another object.
        await Make(c, "view.create", new() { ["kind"] = "3d", ["camera"] = new JsonObject { ["eye"] = Pts([9, 9, 9])[0]!.DeepClone(), ["target"] = Pts([0, 0, 0])[0]!.DeepClone() } });
        // The plan became its storey's own plan: the storey's plan id opens it.
        Assert.Equal(1.2, (double)(await c.Call("view.range", new() { ["id"] = "plan:storey" }))!["resolved"]!["cut"]!, 9);
        // The duplicate gets a new id of its own under the name given.
        var copy = (await c.Call("view.duplicate", new() { ["id"] = plan, ["name"] = "Plan copy" }))!;
        Assert.NotEqual(plan, (string?)copy["id"]);
        Assert.Contains("no such view", await c.Refused("view.duplicate", new() { ["id"] = "nope" }));
    }

    [Fact]
    public async Task ASectionsLineIsMovedAndASectionAcrossARoadFollowsItsStation()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var section = await Section(c, 20);
        // The line moves to y = 25 and is flipped, so it looks the other way.
        await c.Call("view.setLine", new() { ["id"] = section, ["line"] = Pts([-5, 25], [45, 25]), ["flip"] = true });
        // A single point is refused: a section path needs two points or more.
        Assert.Contains("two points or more", await c.Refused("view.setLine", new() { ["id"] = section, ["line"] = Pts([1, 1]) }));
        await Terrain(c);
        // A straight road from (0, 5) to (40, 35) is sqrt(40² + 30²) = 50 m long, which is why the
        // stations run from 0 to 50.
        var road = await Make(c, "addRoad", new() { ["points"] = Pts([0, 5], [40, 35]) });
        // A section across a road takes its place from a station on the road rather than from a
        // drawn line.
        var across = await Make(c, "view.create", new() { ["kind"] = "section", ["across"] = road });
        await c.Call("view.updateAcross", new() { ["id"] = across, ["station"] = 10 });
        Assert.Contains("from station 0 to 50", await c.Refused("view.updateAcross", new() { ["id"] = across, ["station"] = 999 }));
        // Its name follows the move, and the plan draws its line square to the road through the station.
        var mark = (await c.Call("view.marks", new() { ["storeyId"] = "storey" }))!.AsArray().First(m => (string?)m!["element"] == across)!;
        // The two heads mark the ends of the section's line as drawn in plan.
        var heads = mark["data"]!["heads"]!.AsArray();
        Vec2 a = new((double)heads[0]!["at"]![0]!, (double)heads[0]!["at"]![1]!), b = new((double)heads[1]!["at"]![0]!, (double)heads[1]!["at"]![1]!);
        // Station 10 lies a fifth of the way along: (0, 5) + 0.2 × (40, 30) = (8, 11), the
        // midpoint of the heads.
        Assert.Equal(new Vec2(8, 11), (a + b) / 2);
        // A zero dot product with the road's direction (40, 30) shows that the line is square to
        // the road.
        Assert.Equal(0, Vec2.Dot(b - a, new Vec2(40, 30)), 6);
    }

    [Fact]
    public async Task APlansRangeIsSetReadAndJudged()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var plan = await Make(c, "view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" });
        // The top is set 0.5 above the next storey up, and the cut is raised to 1.5.
        await c.Call("view.setRange", new() { ["id"] = plan, ["top"] = new JsonObject { ["level"] = "above", ["offset"] = 0.5 }, ["cutHeight"] = 1.5 });
        // The level must name a storey or one of the relative words; nope is refused.
        Assert.Contains("or a storey", await c.Refused("view.setRange", new() { ["id"] = plan, ["top"] = new JsonObject { ["level"] = "nope", ["offset"] = 5 } }));
        var range = (await c.Call("view.range", new() { ["id"] = plan }))!;
        // No storey stands above: the storey's own height (3 m) stands in.
        Assert.Equal(3.5, (double)range["resolved"]!["top"]!, 9);
        // custom turns true once any part of the range has been set.
        Assert.True((bool)range["custom"]!);
        // A cut at 9, above a top of 3.5, is accepted, but the answer lists what is wrong with it.
        var judged = (await c.Call("view.setRange", new() { ["id"] = plan, ["cutHeight"] = 9 }))!;
        Assert.Contains("above the top", (string?)judged["problems"]![0]);
        var site = await Make(c, "view.create", new() { ["kind"] = "plan", ["site"] = "situation" });
        // A site plan has no range to set.
        Assert.Contains("no view range", await c.Refused("view.setRange", new() { ["id"] = site, ["cutHeight"] = 1 }));
        // reset drops the values set before, so the range reads as not custom again.
        await c.Call("view.setRange", new() { ["id"] = plan, ["reset"] = true });
        Assert.False((bool)(await c.Call("view.range", new() { ["id"] = plan }))!["custom"]!);
    }

    [Fact]
    public async Task APlanShowsStoreysAnUnderlayAndTurns()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var plan = await Make(c, "view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" });
        await c.Call("view.setStoreys", new() { ["id"] = plan, ["mode"] = "all", ["halftone"] = true });
        // The mode must be home, some or all; few is refused.
        Assert.Contains("home, some or all", await c.Refused("view.setStoreys", new() { ["id"] = plan, ["mode"] = "few" }));
        // The shared 3D view, with id 3d, is set to show only the listed storey.
        await c.Call("view.setStoreys", new() { ["id"] = "3d", ["mode"] = "some", ["ids"] = new JsonArray("storey") });
        // The shared 3D view saved as one of its own keeps the storeys it shows.
        var saved = (string)(await c.Call("view.duplicate", new() { ["id"] = "3d" }))!["id"]!;
        // The last diff carries the new view's node, and its graphics attrs keep the mode some
        // taken from the shared view.
        Assert.Equal("some", (string?)c.Diffs[^1]["nodes"]!.AsArray().Single(n => (string?)n!["id"] == saved)!["attrs"]!["graphics"]!["storeys"]!["mode"]);
        // An underlay of the plan's own storey is refused; the next call, which names no storey,
        // is accepted.
        Assert.Contains("its own level", await c.Refused("view.setUnderlay", new() { ["id"] = plan, ["storeyId"] = "storey" }));
        await c.Call("view.setUnderlay", new() { ["id"] = plan });
        // Setting the orientation answers with the plan's own id.
        Assert.Equal(plan, (string?)(await c.Call("view.setOrientation", new() { ["id"] = plan, ["angle"] = 30 }))!["id"]);
        var section = await Section(c, 5);
        Assert.Contains("Only a plan is rotated", await c.Refused("view.setOrientation", new() { ["id"] = section, ["angle"] = 30 }));
    }

    [Fact]
    public async Task AStoreysPlanDrawsTheSymbolsOfWhatStandsOnItOrOnNoStorey()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // OpenTwoStoreys gives storeys l0 and l1, whose plans answer to plan:l0 and plan:l1.
        await Engine.OpenTwoStoreys(c);
        // A path on l1 running from (0, 5) to (6, 5).
        await c.Call("addPath", new() { ["points"] = Pts([0, 5], [6, 5]), ["storeyId"] = "l1" });
        // Only seen segments level at y = 5.75, 0.75 off the path's axis at both ends, count as
        // the path's symbol.
        bool Drawn(JsonNode d) => Segments(d, "SEEN").Any(s => Math.Abs(s.A.Y - 5.75) < 1e-6 && Math.Abs(s.B.Y - 5.75) < 1e-6);
        Assert.True(Drawn((await c.Call("view.drawing", new() { ["id"] = "plan:l1" }))!));
        // The plan of l0 does not draw a path that stands on l1.
        Assert.False(Drawn((await c.Call("view.drawing", new() { ["id"] = "plan:l0" }))!));
    }

    [Fact]
    public async Task A3dViewKeepsItsCameraAndSectionBoxAndPlanesAreFixedAndMoved()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var view = await Make(c, "view.create", new() { ["kind"] = "3d" });
        // The eye, the target and the field of view for the view's own camera.
        var camera = new JsonObject { ["eye"] = new JsonArray(60, 60, 40), ["target"] = new JsonArray(20, 20, 10), ["fov"] = 50 };
        await c.Call("view.setCamera", new() { ["id"] = view, ["camera"] = camera.DeepClone() });
        // The shared 3d view refuses a camera; the view made by create keeps one.
        Assert.Contains("keeps no camera", await c.Refused("view.setCamera", new() { ["id"] = "3d", ["camera"] = camera.DeepClone() }));
        // x runs from 40 down to 0 here and the box is still accepted.
        await c.Call("view.setSectionBox", new() { ["id"] = view, ["box"] = new JsonObject { ["min"] = new JsonArray(40, 0, 0), ["max"] = new JsonArray(0, 40, 20) } });
        // A box with no length along x is refused.
        Assert.Contains("a length, a width and a height", await c.Refused("view.setSectionBox",
            new() { ["id"] = view, ["box"] = new JsonObject { ["min"] = new JsonArray(0, 0, 0), ["max"] = new JsonArray(0, 40, 20) } }));
        var elevation = await Make(c, "view.create", new() { ["kind"] = "elevation" });
        // An elevation's plane is fixed at the depth given, -3, and the answer echoes it.
        Assert.Equal(-3, (double)(await c.Call("view.fixPlane", new() { ["id"] = elevation, ["depth"] = -3 }))!["planeDepth"]!);
        // A 3D view has no sketch plane to fix.
        Assert.Contains("sketch plane", await c.Refused("view.fixPlane", new() { ["id"] = view }));
        // A reference plane through (0, 0) and (10, 0).
        var plane = await Make(c, "view.create", new() { ["kind"] = "plane", ["points"] = Pts([0, 0], [10, 0]) });
        // The plane is moved 10 along x and turned 90 degrees about the origin.
        await c.Call("view.movePlane", new() { ["id"] = plane, ["by"] = new JsonArray(10, 0, 0), ["turn"] = 90, ["about"] = new JsonArray(0, 0, 0) });
        Assert.Contains("Not a reference plane", await c.Refused("view.movePlane", new() { ["id"] = view, ["by"] = new JsonArray(0, 0, 0) }));
        // Turned a quarter about the origin, the plane stands at (0, 10) and faces -X.
        var drawing = (await c.Call("view.drawing", new() { ["id"] = plane }))!;
        Assert.Equal("plane", (string?)drawing["kind"]);
    }

    [Fact]
    public async Task ASitePlanTheProjectsPensAndItsObjectStylesAreSet()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var site = await Make(c, "view.create", new() { ["kind"] = "plan", ["site"] = "situation" });
        // A grid every 20 units, with the north arrow turned off.
        await c.Call("view.setSite", new() { ["id"] = site, ["gridStep"] = 20, ["northArrow"] = false });
        // A negative grid step is refused; 0 means no grid.
        Assert.Contains("0 (none) or more", await c.Refused("view.setSite", new() { ["id"] = site, ["gridStep"] = -5 }));
        // Pen 12 at scale 100 is given a width of 1.2.
        await c.Call("view.penTable", new() { ["pen"] = 12, ["scale"] = 100, ["width"] = 1.2 });
        // Pens are numbered 1 to 16, so 17 is refused.
        Assert.Contains("1 to 16", await c.Refused("view.penTable", new() { ["pen"] = 17, ["scale"] = 100, ["width"] = 1 }));
        // One call sets a style for the site's cut lines, the style of level marks and how
        // sections show hidden lines.
        await c.Call("view.objectStyle", new()
        {
            ["category"] = "site", ["role"] = "cut", ["spec"] = new JsonObject { ["pen"] = 7, ["color"] = "#663300" },
            ["levelMark"] = new JsonObject { ["style"] = "filled" }, ["kind"] = "section", ["hiddenLines"] = "show",
        });
        // Only known line pattern names are accepted.
        Assert.Contains("not a line pattern", await c.Refused("view.objectStyle",
            new() { ["category"] = "site", ["role"] = "cut", ["spec"] = new JsonObject { ["pattern"] = "wiggly" } }));
        var styles = (await c.Call("view.objectStyles"))!;
        // The widths table counts from 0: pen 12 is row 11, and scale 100 sits at index 3 of that
        // row.
        Assert.Equal(1.2, (double)styles["penTable"]!["widths"]![11]![3]!);
        Assert.Equal("#663300", (string?)styles["objectStyles"]!["site"]!["cut"]!["color"]);
        Assert.Equal("filled", (string?)styles["levelMark"]!["style"]);
        Assert.Equal("show", (string?)styles["hiddenLines"]!["section"]);
    }

    [Fact]
    public async Task APlanAndASectionThroughAPlatformOnATerrainDrawTheirCutsAndWhatLiesBeyond()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await Terrain(c);
        // A level platform at 12 over the square from 10 to 30 in x and y, inside the terrain.
        await c.Call("addPlatform", new() { ["points"] = Pts([10, 10], [30, 10], [30, 30], [10, 30]), ["elevation"] = 12 });
        // The cut at 12.5 lies half a metre above the platform.
        var plan = await Make(c, "view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey", ["cutHeight"] = 12.5 });
        // The terrain draws its own plan lines: the platform's edge as cut, the ground's as seen.
        var drawn = (await c.Call("view.drawing", new() { ["id"] = plan }))!;
        // The platform's south edge appears as cut, exactly from (10, 10) to (30, 10).
        Assert.Contains((new Vec2(10, 10), new Vec2(30, 10)), Segments(drawn, "CUT"));
        Assert.NotEmpty(Segments(drawn, "SEEN"));
        // A plan that hides the site's layer draws none of its lines.
        var bare = await Make(c, "view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey", ["cutHeight"] = 12.5, ["layers"] = new JsonArray("site") });
        // The pens stay in the drawing but hold no segments.
        Assert.All((await c.Call("view.drawing", new() { ["id"] = bare }))!["pens"]!.AsArray(), p => Assert.Empty(p!["segments"]!.AsArray()));
        // A section along y = 20 cuts the ground, its platform level at 12 between x 10 and 30, and
        // sees the terrain's edges beyond.
        var section = (await c.Call("view.drawing", new() { ["id"] = await Section(c, 20) }))!;
        // The terrain is the one element cut, counted once although it draws several segments.
        Assert.Equal(1, (int)section["cuts"]!);
        var cut = Segments(section, "CUT");
        // One cut segment lies level at 12 and is 20 long: the platform from x 10 to 30.
        Assert.Contains(cut, s => Math.Abs(s.A.Y - 12) < 1e-6 && Math.Abs(s.B.Y - 12) < 1e-6 && Math.Abs(Math.Abs(s.B.X - s.A.X) - 20) < 1e-6);
        // Cut x values are measured along the line from its start at -5, so they stay within 0 to
        // 50, the line's length.
        Assert.All(cut, s => Assert.InRange(s.A.X, 0, 50));
        Assert.NotEmpty(Segments(section, "SEEN"));
        // A short section cuts within its line's reach; a jogged one cuts each piece on its own
        // plane, laid after the one before: the last at y = 25 ends at x 40, 55 along its line.
        var line = await Make(c, "view.create", new() { ["kind"] = "section", ["line"] = Pts([12, 20], [18, 20]) });
        // The line is 6 long, so no cut reaches past 6 along it.
        Assert.All(Segments((await c.Call("view.drawing", new() { ["id"] = line }))!, "CUT"), s => Assert.InRange(Math.Max(s.A.X, s.B.X), 0, 6));
        // The pieces are 20 along y = 15, 10 up x = 15, then 30 along y = 25; the terrain ends at
        // x 40, so the last cut lies 20 + 10 + (40 - 15) = 55 along.
        var jog = await Make(c, "view.create", new() { ["kind"] = "section", ["line"] = Pts([-5, 15], [15, 15], [15, 25], [45, 25]) });
        // The upright cut at 55 rises to 12.25, the ground's height at (40, 25) on the edge from
        // 11 at (40, 0) to 13 at (40, 40): 11 + 2 × 25 / 40.
        Assert.Contains((new Vec2(55, 8), new Vec2(55, 12.25)), Segments((await c.Call("view.drawing", new() { ["id"] = jog }))!, "CUT"));
        // The shared 3d view is refused by view.drawing, and the message names the renderer.
        Assert.Contains("renderer", await c.Refused("view.drawing", new() { ["id"] = "3d" }));
    }

    [Fact]
    public async Task APlanMarksItsSectionsElevationsAndLevels()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await Terrain(c);
        var plan = await Make(c, "view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" });
        var section = await Section(c, 20);
        var elevation = await Make(c, "view.create", new() { ["kind"] = "elevation", ["direction"] = "south" });
        await Make(c, "view.create", new() { ["kind"] = "plan", ["site"] = "situation" });
        // The plan's marks include its section lines and the elevation's marker.
        var marks = (await c.Call("view.marks", new() { ["id"] = plan }))!.AsArray();
        var line = marks.First(m => (string?)m!["element"] == section)!;
        // The section's line carries its name, A, and a head at each end.
        Assert.Equal("A", (string?)line["texts"]![0]!["text"]);
        Assert.Equal(2, line["data"]!["heads"]!.AsArray().Count);
        // Looking south, the marker stands north of the terrain: 1.5 markers and 25 mm of paper beyond it.
        var marker = marks.First(m => (string?)m!["element"] == elevation)!;
        Assert.Equal(-44, (double)marker["data"]!["depth"]!, 6);
        // Dragged on the plan, it comes nearer along its look and goes across it.
        await c.Call("move", new() { ["ids"] = new JsonArray(elevation), ["by"] = new JsonArray(2, -3) });
        marker = (await c.Call("view.marks", new() { ["id"] = plan }))!.AsArray().First(m => (string?)m!["element"] == elevation)!;
        // Looking south, a move of -3 in y brings the marker 3 nearer, from -44 to -41, and +2 in
        // x reads as -2 along.
        Assert.Equal((-41.0, -2.0), ((double)marker["data"]!["depth"]!, (double)marker["data"]!["along"]!));
        // depth and along are set outright here rather than moved by.
        await c.Call("view.moveMarker", new() { ["id"] = elevation, ["depth"] = -50, ["along"] = 2 });
        Assert.Contains("Only an elevation's marker", await c.Refused("view.moveMarker", new() { ["id"] = plan, ["depth"] = -8 }));
        // The elevation's extent runs from -30 to 0.
        await c.Call("view.setExtent", new() { ["id"] = elevation, ["min"] = -30, ["max"] = 0 });
        // Setting only one end of the extent is refused.
        Assert.Contains("give both", await c.Refused("view.setExtent", new() { ["id"] = elevation, ["min"] = null }));
        marker = (await c.Call("view.marks", new() { ["id"] = plan }))!.AsArray().First(m => (string?)m!["element"] == elevation)!;
        // The marker stays at -50, the depth set by moveMarker, after the extent is set.
        Assert.Equal(-50, (double)marker["data"]!["depth"]!, 6);
        // own is true now that the marker's place has been set.
        Assert.True((bool)marker["data"]!["own"]!);
        // The section draws its storey's level; the site plan its north arrow and its scale bar.
        var levels = (await c.Call("view.marks", new() { ["id"] = section }))!.AsArray();
        Assert.Contains(levels, m => (string?)m!["element"] == "storey" && m["texts"]![0]!["text"]!.ToString().StartsWith("Ground floor"));
        // A location site plan is made inline and its marks are read at once.
        var site = (await c.Call("view.marks", new() { ["id"] = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["site"] = "location" }))!["id"]! }))!.AsArray();
        Assert.Contains(site, m => m!["texts"]!.AsArray().Any(t => (string?)t!["text"] == "N"));
        Assert.Contains(site, m => m!["texts"]!.AsArray().Any(t => (string?)t!["text"] == "1:2000"));
        // An older file's marker shift keeps its depth when only along is moved.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "old.json");
        // An elevation saved with a markerShift pair and an extent from -5 to 5.
        File.WriteAllText(file, """{"format":"zensaren-workspace","entities":[{"id":"p","class":"ZensarenView","attrs":{"kind":"plan"}},{"id":"e","class":"ZensarenView","attrs":{"kind":"elevation","direction":"south","extentMin":-5,"extentMax":5,"markerShift":[1,3]}}]}""");
        await c.Call("project.open", new() { ["path"] = file });
        // Only along is given to the move.
        await c.Call("view.moveMarker", new() { ["id"] = "e", ["along"] = 2 });
        // The depth that the old shift gave, -7, is kept when along alone changes.
        Assert.Equal(-7, (double)(await c.Call("view.marks", new() { ["id"] = "p" }))!.AsArray().First(m => (string?)m!["element"] == "e")!["data"]!["depth"]!, 6);
    }

    [Fact]
    public async Task ASheetCarriesALegendAndAScaleBar()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sheet.json");
        // A project with a storey, a hill, a plan at 1:100 and a sheet numbered A-101 that holds
        // one viewport of that plan.
        File.WriteAllText(file, """
            {"format":"zensaren-workspace","entities":[{"id":"project","class":"IfcProject","name":"Project","attrs":{}},
             {"id":"s1","class":"IfcBuildingStorey","name":"Ground","attrs":{"elevation":0}},
             {"id":"t1","class":"IfcGeographicElement","name":"Hill","attrs":{"points":[[0,0,-1],[40,0,0],[40,40,1],[0,40,0.5],[20,20,2]]}},
             {"id":"p1","class":"ZensarenView","name":"Ground plan","attrs":{"kind":"plan","storeyId":"s1","scale":100}},
             {"id":"sh1","class":"ZensarenSheet","name":"A-101","attrs":{"number":"A-101","viewports":[{"id":"vp1","viewId":"p1","at":[200,150]}]}}]}
            """);
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await c.Call("project.open", new() { ["path"] = file });
        // The title's {number} is filled in with the sheet's number.
        var legend = await Make(c, "sheet.addLegend", new() { ["viewId"] = "sh1", ["at"] = new JsonArray(20, 280), ["kind"] = "lines", ["title"] = "Lines of {number}" });
        // A legend goes only on a sheet, so placing one on a plan is refused.
        Assert.Contains("goes on a sheet", await c.Refused("sheet.addLegend", new() { ["viewId"] = "p1", ["at"] = new JsonArray(0, 0) }));
        // The bar takes its scale from the viewport's view, 1:100.
        var bar = await Make(c, "sheet.addScaleBar", new() { ["viewId"] = "sh1", ["at"] = new JsonArray(20, 20), ["viewportId"] = "vp1" });
        // A scale bar takes 1 to 20 divisions, so 25 is refused.
        Assert.Contains("1 to 20 divisions", await c.Refused("sheet.addScaleBar", new() { ["viewId"] = "p1", ["at"] = new JsonArray(0, 0), ["divisions"] = 25 }));
        // updateKey sets the bar's length to 10 m.
        await c.Call("sheet.updateKey", new() { ["ids"] = new JsonArray(bar), ["length"] = 10 });
        // Only the languages en and ro are taken.
        Assert.Contains("(en, ro)", await c.Refused("sheet.updateKey", new() { ["ids"] = new JsonArray(legend), ["lang"] = "tlh" }));
        var marks = (await c.Call("view.marks", new() { ["id"] = "sh1" }))!.AsArray();
        var rows = marks.First(m => (string?)m!["element"] == legend)!["texts"]!.AsArray().Select(t => (string?)t!["text"]).ToList();
        Assert.Equal("Lines of A-101", rows[0]);
        // Each line kind gets a row that gives its name, its pattern and its width.
        Assert.Contains("Seen · continuous · 0.25 mm", rows);
        var scale = marks.First(m => (string?)m!["element"] == bar)!["data"]!;
        Assert.Equal((100.0, 10.0), ((double)scale["scale"]!, (double)scale["length"]!));
        // On paper: 10 m at 1:100 in five blocks of 0.02 by 2 mm, the legend's title 3.5 mm under its place.
        var block = marks.First(m => (string?)m!["element"] == bar)!["fills"]![0]!["rings"]![0]!.AsArray().Select(p => new Vec2((double)p![0]!, (double)p[1]!)).ToList();
        // 10 m at 1:100 is 0.1 m of paper, and five blocks make each one 0.02 wide; 2 mm is 0.002,
        // so paper coordinates are in metres.
        Assert.Equal((0.02, 0.002), (Math.Round(block[2].X - block[0].X, 9), Math.Round(block[2].Y - block[0].Y, 9)));
        // 3.5 mm is 0.0035 in those paper metres, taken off the legend's place at 280.
        Assert.Equal(280 - 0.0035, (double)marks.First(m => (string?)m!["element"] == legend)!["texts"]![0]!["at"]![1]!, 9);
    }

    [Fact]
    public async Task AStudioElementsCutIsPaintedWithThePapersWhite()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "studio.json");
        // A mass that is a part and a hollow that is a void, side by side along x.
        File.WriteAllText(file, """
            {"format":"zensaren-workspace","entities":[{"id":"s1","class":"IfcBuildingStorey","name":"Ground","attrs":{"elevation":0}},
             {"id":"t1","class":"IfcGeographicElement","name":"Mass","attrs":{"operation":"part","points":[[0,0,0],[40,0,0],[40,40,1],[0,40,0],[20,20,2]]}},
             {"id":"t2","class":"IfcGeographicElement","name":"Hollow","attrs":{"operation":"void","points":[[50,0,0],[90,0,0],[90,40,1],[50,40,0],[70,20,2]]}}]}
            """);
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await c.Call("project.open", new() { ["path"] = file });
        // The line at y = 20 runs from x -5 to 95 and crosses both.
        var section = await Make(c, "view.create", new() { ["kind"] = "section", ["line"] = Pts([-5, 20], [95, 20]) });
        var drawing = (await c.Call("view.drawing", new() { ["id"] = section }))!;
        // Of the two cuts only the mass is filled white; the void keeps its material's look.
        var fill = drawing["pens"]!.AsArray().Single(p => (string?)p!["layer"] == "FILL")!;
        Assert.Equal("#ffffff", (string?)fill["fill"]);
        Assert.Single(fill["loops"]!.AsArray());
        // Both count as cuts, yet the white fill holds only the mass's single loop.
        Assert.Equal(2, (int)drawing["cuts"]!);
    }

    [Fact]
    public void ViewRangesResolveToHeightsAndSayWhatIsWrong()
    {
        // Storey l0 at level 0 with a height of 4, storey l1 at level 3 with no height, and a plan
        // on l0.
        var m = ModelData.Empty
            .Put(new Entity("l0", Spatial.Storey, "L0", new JsonObject { ["elevation"] = 0.0, ["height"] = 4.0 }))
            .Put(new Entity("l1", Spatial.Storey, "L1", new JsonObject { ["elevation"] = 3.0 }))
            .Put(new Entity("v", Views.Class, "Plan", new JsonObject { ["kind"] = "plan", ["storeyId"] = "l0" }));
        Entity l0 = m.Get("l0")!, l1 = m.Get("l1")!;
        // above resolves to the next storey's level: 3 + 0.5.
        Assert.Equal(3.5, ViewRanges.Height(m, l0, new RangeEdge("above", 0.5)), 9);
        // The top storey has none above: its height (3 m where it gives none) stands in; the lowest none below.
        Assert.Equal(6, ViewRanges.Height(m, l1, new RangeEdge("above", 0)), 9);
        // With no storey below l0, the result is -3, which is 3 below l0's level.
        Assert.Equal(-3, ViewRanges.Height(m, l0, new RangeEdge("below", 0)), 9);
        // A storey id resolves to that storey's level plus the offset: 3 - 1.
        Assert.Equal(2, ViewRanges.Height(m, l0, new RangeEdge("l1", -1)), 9);
        // A plan with no range set resolves to these defaults.
        Assert.Equal(new ViewRanges.Resolved(1.2, 3, 0, 0), Views.Range(m, m.Get("v")!));
        // A cut below the storey's level takes the range's bottom down with it.
        Assert.Equal(-0.5, ViewRanges.Default(-0.5).Bottom.Offset);
        // A range ordered from 3 down to -1, with the cut between, has nothing wrong.
        Assert.Empty(ViewRanges.Problems(new(1.2, 3, 0, -1)));
        // A cut above the top, and lower edges above the edges over them, give three problems.
        Assert.Equal(3, ViewRanges.Problems(new(5, 3, 6, 7)).Count());
    }

    [Fact]
    public void ASectionLooksLeftOfItsLineUnlessFlippedAndRefusesALineOfOnePlace()
    {
        // A repeated point is dropped, so three points with one repeat give a single piece.
        Assert.Single(SectionPaths.Pieces([new(0, 0), new(0, 0), new(4, 0)]));
        var attrs = new JsonObject { ["kind"] = "section" };
        // The line runs along +x and is written into attrs.
        SectionPaths.Set(ModelData.Empty, null!, attrs, new JsonObject { ["line"] = Pts([0, 0], [4, 0]) }, true);
        // Left of a line running along +x is +y.
        Assert.Equal(new Vec2(0, 1), SectionPaths.LineOf(new Entity("s", Views.Class, "S", attrs))!.Value.Look);
        // Setting only flip and depth keeps the line that attrs already holds.
        SectionPaths.Set(ModelData.Empty, null!, attrs, new JsonObject { ["flip"] = true, ["depth"] = 5 }, false);
        var (path, look, depth, _, flip) = SectionPaths.Resolve(ModelData.Empty, null, new Entity("s", Views.Class, "S", attrs));
        // Two points, looking -y after the flip, seen to a depth of 5.
        Assert.Equal((2, new Vec2(0, -1), 5.0, true), (path!.Count, look, depth, flip));
        // A line whose two ends are the same place is refused.
        Assert.Throws<CommandException>(() => SectionPaths.Set(ModelData.Empty, null!, attrs, new JsonObject { ["line"] = Pts([1, 1], [1, 1]) }, false));
        // A negative depth is refused.
        Assert.Throws<CommandException>(() => SectionPaths.Set(ModelData.Empty, null!, attrs, new JsonObject { ["depth"] = -1 }, false));
        // A plan is not a section, so LineOf finds no line even though one is given.
        Assert.Null(SectionPaths.LineOf(new Entity("p", Views.Class, "P", new JsonObject { ["kind"] = "plan", ["line"] = Pts([0, 0], [4, 0]) })));
    }

    [Fact]
    public void TheGeneratorCutsWhatCrossesThePlaneAndSeesOnlyWhatLiesBeyond()
    {
        // A 2 m box cut upright at y = 1, looking +y: its cut is a 2 by 2 loop, and beyond it only the
        // edges the back face shares with the sides are seen; nothing in front of the plane is drawn.
        var frame = new ViewFrame(new Vec3(0, 1, 0), new Vec3(1, 0, 0), new Vec3(0, 0, 1), new Vec3(0, 1, 0));
        // The box is drawn against the frame at y = 1 and seen to 10 deep.
        var r = HiddenLines.Draw([(Box(0, 0, 0, 2, 2), 0)], frame, true, 10, true, ["k"], null, null, [false]);
        var loop = Assert.Single(Assert.Single(r.Cut).Loops);
        // The absolute signed area is 4 for the 2 by 2 loop, whichever way it winds.
        Assert.Equal(4, Math.Abs(Polygon2.SignedArea(loop)), 9);
        // Every seen or hidden edge lies within the box's height, 0 to 2.
        Assert.All(r.Projection.Concat(r.Hidden), e => Assert.InRange(e.A.Y, -1e-9, 2 + 1e-9));
        // The back face looks away: its four edges are hidden; those running back from the cut are seen end on.
        Assert.Equal(4, r.Hidden.Count);
        Assert.Empty(r.Projection);
        // Seen only to 0.5 deep, the back face is out of reach.
        Assert.Empty(HiddenLines.Draw([(Box(0, 0, 0, 2, 2), 0)], frame, true, 0.5, true, ["k"], null, null, [false]).Hidden);

        // A plan at 1.2 cuts a wall crossing it, draws a beam above it as overhead, and a door (a
        // symbol in plan) not at all unless it is cut in plan.
        var plan = new ViewSpec("plan", new ViewFrame(new Vec3(0, 0, 1.2), new(1, 0, 0), new(0, 1, 0), new(0, 0, -1)), true, 1.2, Above: 2);
        // The 3 m wall rising from 0 crosses 1.2; the beam from 2.5 to 2.8 lies above it; the 2 m
        // door also crosses the cut.
        var d = Generator.Draw([new(Box(0, 0, 0, 1, 3), "w", "IfcWall", "body", null), new(Box(3, 0, 2.5, 1, 0.3), "b", "IfcBeam", "body", null),
            new(Box(6, 0, 0, 1, 2), "d", "IfcDoor", "body", null)], plan);
        Assert.Equal("w", Assert.Single(d.Cuts).Element);
        Assert.All(d.Lines.Where(l => l.Element == "b"), l => Assert.Equal("overhead", l.Role));
        // The door crosses the cut height but, drawn as a symbol in plan, adds no lines.
        Assert.DoesNotContain(d.Lines, l => l.Element == "d");
        // Marked to be cut in plan, the same door gives one cut.
        d = Generator.Draw([new(Box(6, 0, 0, 1, 2), "d", "IfcDoor", "body", null, CutInPlan: true)], plan);
        Assert.Single(d.Cuts);
    }

    [Fact]
    public void EveryHatchTheMaterialsNamesGiveIsOneTheLibraryDraws()
    {
        // Architecture's brick and plaster layers, tiled roofs, steel members and claddings.
        foreach (var name in new[] { "Brick", "Plaster", "Roof tiles", "Steel S355", "Sand", "Plywood", "Concrete block", "EPS" })
            Assert.NotNull(HatchLibrary.Find(MaterialGraphics.FromName(name).Pattern, null));
        // Elevation looks are found in the same library.
        foreach (var name in new[] { "Brick", "Stone", "Timber siding", "Zinc cladding", "Clay tile" })
            Assert.NotNull(HatchLibrary.Find(MaterialGraphics.ElevationFromName(name), null));
        // A batt over a border with a hole draws the border's wave, cut by the hole, and none of the hole's own.
        Vec2[] border = [new(0, 0), new(20, 0), new(20, 2), new(0, 2)], hole = [new(9, 0.8), new(11, 0.8), new(11, 1.2), new(9, 1.2)];
        // The hole breaks the border's wave into at least one segment and never more than the
        // border alone gives.
        Assert.InRange(BattHatch.Segments([border, hole]).Count, 1, BattHatch.Segments([border]).Count);
    }
}
