using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Mep;
using Zensaren.Model;
using static Zensaren.Tests.Engine;

namespace Zensaren.Tests;

/// MEP's jobs through the engine as the start joins it, then the rules they rest on.
public class MepTests
{

    static Entity Get(Engine engine, string id) => engine.Hub.Session.Data.Get(id)!;

    static RunEnd? End(Engine engine, string run, string end) => Runs.EndOf(engine.Hub.Session.Data, Get(engine, run), end);

    static List<Vec2> Points(Engine engine, string id) => Runs.Points(Get(engine, id));

    static async Task<double> Q(Engine.Client c, string id, string name) =>
        (double)(await c.Call("quantities", new() { ["id"] = id }))!.AsArray().First(s => (string?)s!["name"] == "Zensaren_Mep")!["quantities"]!
            .AsArray().First(q => (string?)q!["name"] == name)!["value"]!;

    static async Task<JsonObject> System(Engine.Client c, string service, double[] at, double[] to) =>
        (JsonObject)(await c.Call("placeSystem", new() { ["service"] = service, ["x"] = at[0], ["y"] = at[1], ["to"] = new JsonArray(to[0], to[1]) }))!;

    [Fact]
    public async Task AHeatingSystemGetsItsBoilerRadiatorsAndRunsAndListsThemWithTheirPorts()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        Assert.Contains("no service „steam”", await c.Refused("placeSystem", new() { ["service"] = "steam" }));
        Assert.NotNull((await System(c, "fuelOil", [0, 20], [4, 20]))["runId"]);
        Assert.NotNull((await System(c, "drainage", [0, 30], [4, 30]))["runId"]);
        var sys = await System(c, "heating", [0, 0], [6, 0]);
        string id = (string)sys["id"]!, run = (string)sys["runId"]!;
        Assert.Equal("boiler", Get(engine, (string)sys["sourceId"]!).Str("role"));
        // A radiator connected off the run branches from where the run passes nearest.
        var r2 = (await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "radiator", ["x"] = 3, ["y"] = 4, ["connect"] = true }))!;
        Assert.Equal(run, Runs.EndOf(engine.Hub.Session.Data, Get(engine, (string)r2["runId"]!), "start")!.RunId);
        // The paired branch is aimed where its end is laid, halfway between the radiator's ports: 4 m square to the run, 0.05 m up.
        Assert.Equal(4.05, await Q(c, (string)r2["runId"]!, "Length"), 6);
        // A radiator standing free, and a valve dropped on the run: the run is split at it.
        var r3 = (string)(await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "radiator", ["x"] = 1.5, ["y"] = 0 }))!["id"]!;
        Assert.Contains("A radiator does not sit on a run", await c.Refused("placeNode", new() { ["systemId"] = id, ["role"] = "radiator", ["x"] = 1, ["y"] = 0, ["onRunId"] = run }));
        await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "valve", ["x"] = 4.5, ["y"] = 0, ["onRunId"] = run });
        // The paired runs' bends (the boiler's drop, the branch's rise, the rise to the radiator) and the branch's tee, for both pipes.
        Assert.Equal("{\"bends\":6,\"tees\":2}", (await c.Call("fittings", new() { ["systemId"] = id }))!.ToJsonString());
        var net = (await c.Call("network", new() { ["systemId"] = id }))![0]!;
        Assert.Equal(5, net["nodes"]!.AsArray().Count);
        Assert.Equal(3, net["runs"]!.AsArray().Count);
        var boiler = net["nodes"]!.AsArray().First(n => (string?)n!["role"] == "boiler")!;
        Assert.Equal([true, true, false], boiler["ports"]!.AsArray().Select(p => (bool)p!["taken"]!));
        // The radiator standing free is offered once for its pair of ports, and the boiler's gas inlet is not heating's.
        var open = (await c.Call("openPorts", new() { ["systemId"] = id }))!.AsArray();
        Assert.Equal(["port"], open.Select(o => (string)o!["kind"]!));
        Assert.Equal(r3, (string)open[0]!["id"]!);
        Assert.Equal("in", (string)open[0]!["port"]!);
    }

    [Fact]
    public async Task RunsAreDrawnConnectedLiftedSlidDetouredRedrawnAndCounted()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var sys = await System(c, "gas", [0, 0], [6, 0]);
        string id = (string)sys["id"]!, cooker1 = (string)sys["endpointId"]!;
        var cock = (string)(await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "gasCock", ["x"] = 10, ["y"] = 0 }))!["id"]!;
        var cooker = (string)(await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "cooker", ["x"] = 14, ["y"] = 3, ["rotation"] = 180 }))!["id"]!;
        Assert.Contains("at least two points", await c.Refused("drawRun", new() { ["systemId"] = id, ["points"] = Pts([10, 0]) }));
        var run = (string)(await c.Call("drawRun", new()
        {
            ["systemId"] = id, ["points"] = Pts([10, 0], [14, 0], [14, 3]),
            ["start"] = new JsonObject { ["nodeId"] = cock }, ["end"] = new JsonObject { ["nodeId"] = cooker },
        }))!["id"]!;
        Assert.Equal(("out", "gas"), (End(engine, run, "start")!.Port, End(engine, run, "end")!.Port));
        await c.Call("disconnect", new() { ["runId"] = run, ["end"] = "end" });
        Assert.Null(End(engine, run, "end"));
        Assert.Contains("has a run on it already", await c.Refused("connect", new() { ["runId"] = run, ["end"] = "end", ["to"] = new JsonObject { ["nodeId"] = cooker1 } }));
        await c.Call("connect", new() { ["runId"] = run, ["end"] = "end", ["to"] = new JsonObject { ["nodeId"] = cooker } });
        Assert.Contains("One elevation per point (3)", await c.Refused("setRunLevels", new() { ["id"] = run, ["levels"] = new JsonArray(1, 1) }));
        await c.Call("setRunLevels", new() { ["id"] = run, ["levels"] = new JsonArray(1, 1.5, 1.5) });
        // The last leg slid a metre out: its end still comes back to the cooker's inlet.
        await c.Call("slideLeg", new() { ["id"] = run, ["leg"] = 1, ["by"] = new JsonArray(1, 0) });
        Assert.Equal([new(10.04, 0), new(15, 0), new(15, 2.7), new(14, 2.7)], Points(engine, run).Select(p => new Vec2(Math.Round(p.X, 6), Math.Round(p.Y, 6))));
        Assert.Equal([1.5, 1.5, 1.5], Runs.LevelsOf(Get(engine, run))!.Skip(1).Select(x => x!.Value));
        await c.Call("detour", new() { ["id"] = run, ["from"] = new JsonArray(11, 0), ["to"] = new JsonArray(12, 0), ["offset"] = -0.5 });
        Assert.Equal([new(10.04, 0), new(11, 0), new(11, -0.5), new(12, -0.5), new(12, 0), new(15, 0)], Points(engine, run).Take(6));

        // A branch keeps its spot when its trunk is moved, and follows it.
        var trunk = (string)(await c.Call("drawRun", new() { ["systemId"] = id, ["points"] = Pts([0, 5], [10, 5]) }))!["id"]!;
        var branch = (string)(await c.Call("drawRun", new()
        {
            ["systemId"] = id, ["points"] = Pts([4, 5], [4, 8]), ["start"] = new JsonObject { ["runId"] = trunk, ["at"] = new JsonArray(4, 5) },
        }))!["id"]!;
        await c.Call("setRunPoints", new() { ["id"] = trunk, ["points"] = Pts([0, 6], [10, 6]) });
        Assert.Equal([new(4, 6), new(4, 8)], Points(engine, branch));
        await c.Call("redrawRun", new() { ["id"] = trunk, ["points"] = Pts([0, 6], [8, 6], [8, 9]) });
        await c.Call("addHandle", new() { ["runId"] = trunk, ["x"] = 5, ["y"] = 6.1 });
        Assert.Equal([new(0, 6), new(5, 6), new(8, 6), new(8, 9)], Points(engine, trunk));
        Assert.Contains("a point there already", await c.Refused("addHandle", new() { ["runId"] = trunk, ["x"] = 5, ["y"] = 6 }));
        Assert.Contains("would close a loop", await c.Refused("connect", new() { ["runId"] = trunk, ["end"] = "end", ["to"] = new JsonObject { ["runId"] = branch, ["station"] = 1 } }));
        // The cock's run: its corners and drops; the trunk's one corner and its tee; the first run's corner and its drop to the cooker.
        var fittings = (await c.Call("fittings", new() { ["systemId"] = id }))!;
        Assert.Equal(1, (int)fittings["tees"]!);
        var m = engine.Hub.Session.Data;
        Assert.Equal(Runs.Of(m, id).Sum(r => Layout.FittingsOf(m, r).Bends), (int)fittings["bends"]!);
        Assert.Equal(3 + Layout.FittingsOf(m, Get(engine, run)).Bends, (int)fittings["bends"]!);
        // A corner drawn with a double click keeps its bend, counted and drawn.
        var twice = (string)(await c.Call("drawRun", new() { ["systemId"] = id, ["points"] = Pts([0, 12], [4, 12], [4, 12], [4, 15]) }))!["id"]!;
        Assert.Equal(1, Layout.FittingsOf(engine.Hub.Session.Data, Get(engine, twice)).Bends);
        Assert.Contains(engine.Hub.Session.Geometry(twice)!.Parts, p => p.Name == "Bends");
    }

    [Fact]
    public async Task AFireAlarmLoopClosesASplitRunGetsACouplingAndAMovedDetectorTakesItsRunsAlong()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var sys = await System(c, "fireAlarm", [0, 0], [4, 0]);
        string id = (string)sys["id"]!;
        Assert.Contains("Only a fire detection system", await c.Refused("closeLoop", new() { ["systemId"] = (string)(await System(c, "heating", [0, 9], [3, 9]))["id"]! }));
        // Each detector connected is chained on from the last one.
        var d2 = (await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "smokeDetector", ["x"] = 8, ["y"] = 0, ["connect"] = true }))!;
        var d3 = (await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "smokeDetector", ["x"] = 8, ["y"] = 5, ["connect"] = true }))!;
        Assert.Equal((string)d2["id"]!, End(engine, (string)d3["runId"]!, "start")!.NodeId);
        var loop = (string)(await c.Call("closeLoop", new() { ["systemId"] = id }))!["id"]!;
        Assert.Equal(((string)d3["id"]!, "return"), (End(engine, loop, "start")!.NodeId, End(engine, loop, "end")!.Port));
        Assert.Contains("no open end", await c.Refused("closeLoop", new() { ["systemId"] = id }));

        // The run between the first two detectors split at 6: a coupling joins the two pieces.
        string run = (string)d2["runId"]!;
        Assert.Contains("not on", await c.Refused("split", new() { ["id"] = run, ["at"] = new JsonArray(6, 3) }));
        var ids = (await c.Call("split", new() { ["id"] = run, ["at"] = new JsonArray(6, 0) }))!["ids"]!.AsArray();
        var second = (string)ids[1]!;
        var coupling = End(engine, run, "end")!;
        Assert.Equal("coupling", Get(engine, coupling.NodeId!).Str("role"));
        Assert.Equal((coupling.NodeId, "out"), (End(engine, second, "start")!.NodeId, End(engine, second, "start")!.Port));
        Assert.Equal((string)d2["id"]!, End(engine, second, "end")!.NodeId);
        Assert.Equal(6, Nodes.Position(Get(engine, coupling.NodeId!)).X, 6);

        // The last detector moved a metre: the runs on it come along to its ports.
        await c.Call("move", new() { ["ids"] = new JsonArray((string)d3["id"]!), ["by"] = new JsonArray(1, 0) });
        Assert.Equal(new Vec2(8.95, 5), Points(engine, (string)d3["runId"]!)[^1]);
        Assert.Equal(new Vec2(9.05, 5), Points(engine, loop)[0]);
    }

    [Fact]
    public async Task RunsAndNodesHaveTheirBodiesQuantitiesAndCatalogs()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var sys = await System(c, "coldWater", [0, 0], [5, 0]);
        string id = (string)sys["id"]!;
        var run = (string)(await c.Call("drawRun", new() { ["systemId"] = id, ["points"] = Pts([0, 3], [4, 3], [4, 6]), ["elevation"] = 0.5 }))!["id"]!;
        var pair = (string)(await c.Call("drawRun", new() { ["systemId"] = id, ["points"] = Pts([0, 8], [4, 8]), ["pair"] = true, ["size"] = 0.032 }))!["id"]!;
        Assert.Equal(7, await Q(c, run, "Length"), 6);
        Assert.Equal(8, await Q(c, pair, "PipeLength"), 6);
        Assert.Equal(0.032, await Q(c, pair, "Size"), 6);
        var heater = (string)(await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "waterHeater", ["x"] = 9, ["y"] = 0, ["duty"] = 3.5 }))!["id"]!;
        Assert.Equal(3.5, await Q(c, heater, "Duty"), 6);
        Assert.Equal(1, await Q(c, heater, "Count"));
        Assert.Contains("Where?", await c.Refused("placeNode", new() { ["systemId"] = id, ["role"] = "basin" }));
        Assert.Contains("has no port for cold water", await c.Refused("placeNode", new() { ["systemId"] = id, ["role"] = "light", ["x"] = 1, ["y"] = 1 }));
        var geometry = engine.Hub.Session.Geometry(run)!;
        Assert.Contains(geometry.Parts, p => p.Name == "Pipe");
        Assert.Contains(geometry.Parts, p => p.Name == "Bends");
        Assert.Contains(engine.Hub.Session.Geometry(pair)!.Parts, p => p.Name == "Return");
        Assert.Contains(engine.Hub.Session.Geometry(heater)!.Parts, p => p.Name == "Port hot");
        foreach (var name in new[] { "roles", "services", "materials", "templates" })
            Assert.NotEmpty((await c.Call("catalog", new() { ["name"] = name }))!.AsArray());
        var classes = (await c.Call("classes"))!.AsArray();
        Assert.Equal("mep", (string)classes.First(x => (string?)x!["class"] == "IfcPipeSegment")!["module"]!);
    }

    [Fact]
    public void ALegSlidesAcrossItselfAndADetourTurnsOutWithRightAngles()
    {
        List<Vec2> l = [new(0, 0), new(4, 0), new(4, 3)];
        // Only the part across the leg counts; at the run's start a step joins the old point, at a corner the neighbour is met.
        Assert.Equal([new(0, 0), new(0, 2), new(4, 2), new(4, 3)], Runs.SlideLeg(l, 0, new Vec2(1, 2)));
        Assert.Equal(l, Runs.SlideLeg(l, 0, new Vec2(3, 0)));
        Assert.Contains("legs 0 to 1", Assert.Throws<Zensaren.Platform.CommandException>(() => Runs.SlideLeg(l, 2, new Vec2(0, 1))).Message);
        List<Vec2> straight = [new(0, 0), new(10, 0)];
        List<Vec2> detour = [new(0, 0), new(3, 0), new(3, 2), new(6, 2), new(6, 0), new(10, 0)];
        Assert.Equal(detour, Runs.Detour(straight, new Vec2(3, 1), new Vec2(6, -1), 2));
        Assert.Equal(detour, Runs.Detour(straight, new Vec2(6, 0), new Vec2(3, 0), 2));
        // Points past the leg's end are held to it: the detour comes back on the end itself.
        Assert.Equal([new(0, 0), new(8, 0), new(8, -1), new(10, -1), new(10, 0)], Runs.Detour(straight, new Vec2(8, 0), new Vec2(12, 0), -1));
        Assert.Contains("two points apart", Assert.Throws<Zensaren.Platform.CommandException>(() => Runs.Detour(straight, new Vec2(3, 0), new Vec2(3.001, 0), 1)).Message);
        Assert.Contains("How far", Assert.Throws<Zensaren.Platform.CommandException>(() => Runs.Detour(straight, new Vec2(3, 0), new Vec2(5, 0), 0)).Message);
        Assert.True(Runs.SideOf(straight, new Vec2(3, 0), new Vec2(4, 2)) > 0);
        Assert.True(Runs.SideOf(straight, new Vec2(3, 0), new Vec2(4, -2)) < 0);
    }

    [Fact]
    public async Task RunEndsTakeTheFlowsTheirEndsWantAndJoinOnlyWhatTheyMay()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var heating = await System(c, "heating", [0, 0], [5, 0]);
        var gas = await System(c, "gas", [0, 6], [5, 6]);
        string run = (string)heating["runId"]!, boiler = (string)heating["sourceId"]!, radiator = (string)heating["endpointId"]!;
        // The run leaves the boiler by its flow and comes into the radiator by its in.
        Assert.Equal(("flow", "in"), (End(engine, run, "start")!.Port, End(engine, run, "end")!.Port));
        Assert.Contains("no port „gas” for that service", await c.Refused("connect", new() { ["runId"] = run, ["end"] = "end", ["to"] = new JsonObject { ["nodeId"] = boiler, ["port"] = "gas" } }));
        Assert.Contains("of its own system", await c.Refused("connect", new() { ["runId"] = run, ["end"] = "end", ["to"] = new JsonObject { ["runId"] = (string)gas["runId"]!, ["station"] = 1 } }));
        Assert.Contains("cannot branch off itself", await c.Refused("connect", new() { ["runId"] = run, ["end"] = "end", ["to"] = new JsonObject { ["runId"] = run, ["station"] = 1 } }));
        // An end moved from one port of a node to its other keeps the node; another run may not take a port held.
        await c.Call("connect", new() { ["runId"] = run, ["end"] = "end", ["to"] = new JsonObject { ["nodeId"] = radiator, ["port"] = "out" } });
        Assert.Equal("out", End(engine, run, "end")!.Port);
        var other = (string)(await c.Call("drawRun", new() { ["systemId"] = (string)heating["id"]!, ["points"] = Pts([5, 3], [8, 3]) }))!["id"]!;
        Assert.Contains("has a run on it already", await c.Refused("connect", new() { ["runId"] = other, ["end"] = "start", ["to"] = new JsonObject { ["nodeId"] = radiator, ["port"] = "in" } }));
        // A station past the trunk's end is held at its end.
        await c.Call("connect", new() { ["runId"] = other, ["end"] = "start", ["to"] = new JsonObject { ["runId"] = run, ["station"] = 99 } });
        Assert.Equal(Pipes.Length(Points(engine, run)), End(engine, other, "start")!.Station, 6);
    }

    [Fact]
    public async Task RunsFollowWhatTheirEndsMeet()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var sys = await System(c, "electrical", [0, 0], [4, 3]);
        string run = (string)sys["runId"]!, panel = (string)sys["sourceId"]!, outlet = (string)sys["endpointId"]!;
        // A cable goes as drawn: two points straight from a second board to a light, diagonal.
        string board = (string)(await c.Call("placeNode", new() { ["systemId"] = (string)sys["id"]!, ["role"] = "panel", ["x"] = 0, ["y"] = 6 }))!["id"]!;
        string light = (string)(await c.Call("placeNode", new() { ["systemId"] = (string)sys["id"]!, ["role"] = "light", ["x"] = 3, ["y"] = 9 }))!["id"]!;
        var cable = (string)(await c.Call("drawRun", new()
        {
            ["systemId"] = (string)sys["id"]!, ["points"] = Pts([0, 6], [3, 9]),
            ["start"] = new JsonObject { ["nodeId"] = board }, ["end"] = new JsonObject { ["nodeId"] = light },
        }))!["id"]!;
        Assert.Equal([new(0, 6), new(3, 9)], Runs.Followed(engine.Hub.Session.Data, Get(engine, cable)));
        // Both boards moved: the runs leaving them start where they now stand, their far ends stay, a corner keeps square.
        await c.Call("move", new() { ["ids"] = new JsonArray(panel, board), ["by"] = new JsonArray(0, -2) });
        Assert.Equal([new(0, 4), new(3, 9)], Points(engine, cable));
        Assert.Equal([new(0, -2), new(4, -2), new(4, 3)], Points(engine, run));
        Assert.Equal(Nodes.Position(Get(engine, outlet)), Points(engine, run)[^1]);
        // A rigid pipe between two points out of line turns a corner.
        var water = await System(c, "coldWater", [0, 10], [4, 13]);
        Assert.Equal(3, Runs.Followed(engine.Hub.Session.Data, Get(engine, (string)water["runId"]!)).Count);
        // A trunk drawn from a meter's side starts on its port; a branch keeps its spot when the trunk is set again.
        string meter = (string)(await c.Call("placeNode", new() { ["systemId"] = (string)water["id"]!, ["role"] = "waterMeter", ["x"] = 0, ["y"] = 20 }))!["id"]!;
        var trunk = (string)(await c.Call("drawRun", new() { ["systemId"] = (string)water["id"]!, ["points"] = Pts([0, 20], [10, 20]), ["start"] = new JsonObject { ["nodeId"] = meter } }))!["id"]!;
        var branch = (string)(await c.Call("drawRun", new() { ["systemId"] = (string)water["id"]!, ["points"] = Pts([4, 20], [4, 23]), ["start"] = new JsonObject { ["runId"] = trunk, ["at"] = new JsonArray(4, 20) } }))!["id"]!;
        await c.Call("setRunPoints", new() { ["id"] = trunk, ["points"] = Pts([0, 20], [10, 20]) });
        Assert.Equal(new Vec2(0.1, 20), Points(engine, trunk)[0]);
        Assert.Equal(4, Runs.Followed(engine.Hub.Session.Data, Get(engine, branch))[0].X, 6);
    }

    [Fact]
    public async Task ASplitRunHandsItsBranchesAndEndOnAndAFittingOnARunKeepsItsLevels()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var sys = await System(c, "fireWater", [0, 0], [10, 0]);
        string id = (string)sys["id"]!, run = (string)sys["runId"]!;
        var early = (string)(await c.Call("drawRun", new() { ["systemId"] = id, ["points"] = Pts([2, 0], [2, 3]), ["start"] = new JsonObject { ["runId"] = run, ["at"] = new JsonArray(2, 0) } }))!["id"]!;
        var late = (string)(await c.Call("drawRun", new() { ["systemId"] = id, ["points"] = Pts([8, 0], [8, 3]), ["start"] = new JsonObject { ["runId"] = run, ["at"] = new JsonArray(8, 0) } }))!["id"]!;
        double lateStation = End(engine, late, "start")!.Station;
        Assert.Contains("between the ends", await c.Refused("split", new() { ["id"] = run, ["at"] = new JsonArray(0.4, 0) }));
        Assert.Contains("is not split here", await c.Refused("split", new() { ["id"] = (string)sys["sourceId"]!, ["at"] = new JsonArray(0, 0) }));
        var second = (string)(await c.Call("split", new() { ["id"] = run, ["at"] = new JsonArray(5, 0), ["coupling"] = false }))!["ids"]![1]!;
        // Without a coupling the pieces stay apart; the branch past the cut moves with its station counted from it.
        Assert.Null(End(engine, run, "end"));
        Assert.Null(End(engine, second, "start"));
        Assert.Equal((string)sys["endpointId"]!, End(engine, second, "end")!.NodeId);
        Assert.Equal(run, End(engine, early, "start")!.RunId);
        Assert.Equal((second, lateStation - Pipes.Length(Points(engine, run))), (End(engine, late, "start")!.RunId, End(engine, late, "start")!.Station));

        // A valve dropped on a lifted run: both parts keep their heights, and the valve turns along the run.
        var lifted = (string)(await c.Call("drawRun", new() { ["systemId"] = id, ["points"] = Pts([0, 6], [0, 10], [6, 10]), ["levels"] = new JsonArray(2, 3, 3) }))!["id"]!;
        var valve = (string)(await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "valve", ["x"] = 0.1, ["y"] = 8, ["onRunId"] = lifted }))!["id"]!;
        Assert.Equal([2, 2.5], Runs.LevelsOf(Get(engine, lifted))!.Select(x => x!.Value));
        var after = End(engine, lifted, "end")!.NodeId == valve ? Runs.OnNode(engine.Hub.Session.Data, valve).First(x => x.End == "start").Run : null;
        Assert.Equal([2.5, 3, 3], Runs.LevelsOf(after!)!.Select(x => x!.Value));
        Assert.Equal(90, Get(engine, valve).Num("rotation"), 6);
        var data = engine.Hub.Session.Data;
        Assert.Equal(2.5 + Zensaren.Platform.Spatial.Elevation(data, Get(engine, valve)), Nodes.Port(data, Get(engine, valve), "in")!.At.Z, 6);
    }
}
