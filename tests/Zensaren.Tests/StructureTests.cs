using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Tests;

/// Structure's jobs through the engine as the start joins it, then the rules they rest on.
public class StructureTests
{
    static double Quantity(JsonNode sets, string name) =>
        (double)sets.AsArray().Single()!["quantities"]!.AsArray().First(q => (string?)q!["name"] == name)!["value"]!;

    static JsonObject Circle(double d) => new() { ["kind"] = "circle", ["diameter"] = d };

    [Fact]
    public async Task ColumnsBeamsAndFootingsAreLaidWithTheirBodiesAndQuantities()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        Assert.Contains("A section is", await c.Refused("structure.addColumn", new() { ["x"] = 0, ["y"] = 0, ["section"] = Circle(-1) }));
        var a = (await c.Call("structure.addColumn", new() { ["x"] = 0, ["y"] = 0, ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.3, ["depth"] = 0.4 } }))!;
        var round = (await c.Call("structure.addColumn", new() { ["x"] = 6, ["y"] = 0, ["section"] = Circle(0.4) }))!;
        var again = (await c.Call("structure.addColumn", new() { ["x"] = 12, ["y"] = 0, ["section"] = Circle(0.4) }))!;
        // One type a section: a second round column takes the first's.
        Assert.Equal((string?)round["typeId"], (string?)again["typeId"]);
        Assert.NotEqual((string?)a["typeId"], (string?)round["typeId"]);
        var sets = (await c.Call("quantities", new() { ["id"] = a["id"]!.DeepClone() }))!;
        Assert.Equal(0.36, Quantity(sets, "NetVolume"), 6);
        // A round column's body is a polygon; its volume is the circle's all the same.
        Assert.Equal(Math.PI * 0.04 * 3, Quantity((await c.Call("quantities", new() { ["id"] = round["id"]!.DeepClone() }))!, "NetVolume"), 4);

        Assert.Contains("two ends apart", await c.Refused("structure.addBeam", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 0, ["y2"] = 0 }));
        var beam = (string)(await c.Call("structure.addBeam", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0 }))!["id"]!;
        var q = (await c.Call("quantities", new() { ["id"] = beam }))!;
        Assert.Equal(6 * 0.3 * 0.5, Quantity(q, "NetVolume"), 6);

        Assert.Contains("no such IfcFootingType", await c.Refused("structure.addPadFooting", new() { ["x"] = 0, ["y"] = 0, ["typeId"] = a["typeId"]!.DeepClone() }));
        var pad = (string)(await c.Call("structure.addPadFooting", new() { ["x"] = 0.2, ["y"] = 0.1, ["length"] = 1.5, ["width"] = 1.0, ["height"] = 0.6 }))!["id"]!;
        Assert.Equal(0.9, Quantity((await c.Call("quantities", new() { ["id"] = pad }))!, "NetVolume"), 6);
        var strip = (string)(await c.Call("structure.addStripFooting", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 10, ["y2"] = 0 }))!["id"]!;
        Assert.Equal(10 * 0.6 * 0.4, Quantity((await c.Call("quantities", new() { ["id"] = strip }))!, "GrossVolume"), 6);
        // Each came with its body, drawn in the change sent to the client.
        foreach (var id in new[] { (string)a["id"]!, beam, pad, strip })
            Assert.Contains(c.Diffs, d => d["render"]!.AsArray().Any(r => (string?)r!["nodeId"] == id));
    }

    static JsonArray Pts(params double[][] p) => new([.. p.Select(x => (JsonNode)new JsonArray([.. x.Select(v => (JsonNode)v)]))]);

    [Fact]
    public async Task DrawnLineworkBecomesBeamsAndColumnsButACircleNoBeam()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var beams = (await c.Call("linework.convert", new() { ["viewId"] = "plan:storey", ["converter"] = "beams", ["kind"] = "polyline",
            ["points"] = Pts([0, 0], [6, 0], [6, 5]), ["options"] = new JsonObject { ["topOffset"] = -0.1 } }))!["steps"]!.AsArray();
        Assert.Equal(["A beam 6 m on Ground floor", "A beam 5 m on Ground floor"], beams.Select(s => (string)s!["label"]!));
        var q = (await c.Call("quantities", new() { ["id"] = beams[1]!["result"]!["id"]!.DeepClone() }))!;
        Assert.Equal(5, Quantity(q, "Length"), 9);
        var column = (await c.Call("linework.convert", new() { ["viewId"] = "plan:storey", ["converter"] = "columns", ["kind"] = "line",
            ["points"] = Pts([2, 2], [2, 4]) }))!["steps"]!.AsArray().Single()!;
        Assert.Equal("A column at (2, 3) on Ground floor", (string?)column["label"]);
        Assert.Contains("A circle has no straight pieces", await c.Refused("linework.convert", new() { ["viewId"] = "plan:storey", ["converter"] = "beams",
            ["kind"] = "circle", ["points"] = Pts([0, 0], [1, 0], [0, 1]) }));
    }

    [Fact]
    public void SectionsReadTheirKindAndRefuseWhatIsNone()
    {
        Assert.Null(Section.From(JsonNode.Parse("""{"kind":"polygon","diameter":0.4,"sides":2}""")));
        Assert.Null(Section.From(JsonNode.Parse("""{"kind":"I","width":0.1,"depth":0.2,"web":0.1,"flange":0.01}""")));
        var i = Section.From(JsonNode.Parse("""{"kind":"I","width":0.1,"depth":0.2,"web":0.01,"flange":0.02}"""))!;
        // An I's body drawn plain is its bounding box: its real area is a fraction of it.
        Assert.Equal(0.1 * 0.2 - 0.09 * 0.16, i.Area, 9);
        Assert.Equal(i.Area / 0.02, i.RealRatio, 9);
        var box = Section.From(JsonNode.Parse("""{"kind":"box","width":0.2,"depth":0.2,"web":0.01}"""))!;
        // A box's hole is drawn, so its body is already real.
        Assert.Equal(1, box.RealRatio, 9);
        Assert.Equal("⌀40", Section.Circle(0.4).Label);
    }
}
