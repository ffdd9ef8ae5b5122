using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Mep;
using Zensaren.Model;

namespace Zensaren.Tests;

/// MEP's jobs through the engine as the start joins it, then the rules they rest on.
public class MepTests
{
    static JsonArray Pts(params double[][] p) => new([.. p.Select(x => (JsonNode)new JsonArray([.. x.Select(v => (JsonNode)v)]))]);

    static Entity Get(Engine engine, string id) => engine.Hub.Session.Data.Get(id)!;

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
        var sys = await System(c, "heating", [0, 0], [6, 0]);
        string id = (string)sys["id"]!, run = (string)sys["runId"]!;
        Assert.Equal("boiler", Get(engine, (string)sys["sourceId"]!).Str("role"));
        // A radiator connected off the run branches from where the run passes nearest.
        var r2 = (await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "radiator", ["x"] = 3, ["y"] = 4, ["connect"] = true }))!;
        Assert.Equal(run, Runs.EndOf(engine.Hub.Session.Data, Get(engine, (string)r2["runId"]!), "start")!.RunId);
        // A radiator standing free, and a valve dropped on the run: the run is split at it.
        var r3 = (string)(await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "radiator", ["x"] = 1.5, ["y"] = 0 }))!["id"]!;
        Assert.Contains("does not sit on a run", await c.Refused("placeNode", new() { ["systemId"] = id, ["role"] = "boiler", ["x"] = 1, ["y"] = 0, ["onRunId"] = run }));
        await c.Call("placeNode", new() { ["systemId"] = id, ["role"] = "valve", ["x"] = 4.5, ["y"] = 0, ["onRunId"] = run });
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
}
