using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Host;
using Zensaren.Platform;
using Zensaren.Structure;
using static Zensaren.Tests.Engine;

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
        // An arc through a third point: 6 m across, rising 1 m, is part of a circle of 5 m.
        var arc = (string)(await c.Call("structure.addStripFooting", new() { ["x1"] = 0, ["y1"] = -3, ["x2"] = 6, ["y2"] = -3, ["x3"] = 3, ["y3"] = -2 }))!["id"]!;
        Assert.Equal(10 * Math.Asin(0.6), Quantity((await c.Call("quantities", new() { ["id"] = arc }))!, "Length"), 6);
        // Each came with its body, drawn in the change sent to the client.
        foreach (var id in new[] { (string)a["id"]!, beam, pad, strip })
            Assert.Contains(c.Diffs, d => d["render"]!.AsArray().Any(r => (string?)r!["nodeId"] == id));
        // The pad follows the column standing on it: moved, the column's change draws the pad again.
        await c.Call("move", new() { ["ids"] = new JsonArray(a["id"]!.DeepClone()), ["by"] = new JsonArray(0.3, 0.2) });
        Assert.Contains(c.Diffs[^1]["render"]!.AsArray(), r => (string?)r!["nodeId"] == pad);
        // Members kept as their file gave them (a 1 × 1 × 2 m box, a 1 × 1 × 0.5 m one) are drawn with those bodies.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bodies.json");
        const string box = "\"triangles\":[[0,2,1],[0,3,2],[4,5,6],[4,6,7],[0,1,5],[0,5,4],[1,2,6],[1,6,5],[2,3,7],[2,7,6],[3,0,4],[3,4,7]]";
        File.WriteAllText(file, """
            {"format":"zensaren-workspace","entities":[{"id":"c1","class":"IfcColumn","name":"C","attrs":{"body":{"vertices":[[2,0,0],[3,0,0],[3,1,0],[2,1,0],[2,0,2],[3,0,2],[3,1,2],[2,1,2]],BOX}}},
            {"id":"b1","class":"IfcBeam","name":"B","attrs":{"body":{"vertices":[[4,0,0],[5,0,0],[5,1,0],[4,1,0],[4,0,0.5],[5,0,0.5],[5,1,0.5],[4,1,0.5]],BOX}}}]}
            """.Replace("BOX", box));
        await c.Call("project.open", new() { ["path"] = file });
        Assert.Equal(2, Quantity((await c.Call("quantities", new() { ["id"] = "c1" }))!, "NetVolume"), 6);
        Assert.Contains(c.Diffs[^1]["render"]!.AsArray(), r => (string?)r!["nodeId"] == "b1");
        // Such a column has no point to stand at: the bars' bodies pass it over among the columns' bases rather than refuse.
        Assert.Equal(0, (int)(await c.Call("bodies"))!["triangles"]!);
    }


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
        // An arc's beam is labelled by its own length: 6 m across, rising 1 m, on a circle of 5 m.
        var arc = (await c.Call("linework.convert", new() { ["viewId"] = "plan:storey", ["converter"] = "beams", ["kind"] = "arc",
            ["points"] = Pts([0, 8], [6, 8]), ["mid"] = new JsonArray(3, 9) }))!["steps"]!.AsArray().Single()!;
        Assert.Equal("A beam 6.435 m on Ground floor", (string?)arc["label"]);
        Assert.Contains("A circle has no straight pieces", await c.Refused("linework.convert", new() { ["viewId"] = "plan:storey", ["converter"] = "beams",
            ["kind"] = "circle", ["points"] = Pts([0, 0], [1, 0], [0, 1]) }));
    }

    static JsonArray Ring(IEnumerable<(double X, double Y)> pts) => new([.. pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y, 0.0))]);

    [Fact]
    public async Task ForeignColumnsAreReadByTheirFootprints()
    {
        await using var engine = await Engine.Start(modules: [.. Program.Modules(), new Recognizing()]);
        await using var c = await engine.Connect();
        async Task<JsonNode> Read(string cls, IEnumerable<(double, double)> outline, double[] sweep) =>
            (await c.Call("test.recognize", new() { ["class"] = cls, ["prisms"] = new JsonArray(new JsonObject { ["outer"] = Ring(outline), ["sweep"] = new JsonArray([.. sweep.Select(v => (JsonNode)v)]) }) }))!;
        var up = new[] { 0, 0, 3.0 };
        var turned = await Read("IfcColumn", [(0, 0), (0.3, 0.3), (0.0, 0.6), (-0.3, 0.3)], up);
        Assert.NotNull((string?)turned["id"]);
        var q = (await c.Call("quantities", new() { ["id"] = turned["id"]!.DeepClone() }))!;
        // Sizes are kept to a tenth of a millimetre.
        Assert.Equal(0.4243 * 0.4243, Quantity(q, "CrossSectionArea"), 6);
        // Points on a circle unevenly spaced read as a round column of that diameter.
        var round = await Read("IfcColumn", Enumerable.Range(0, 100).Select(i => 2 * Math.PI * (i + 0.3 * Math.Sin(i)) / 100).Select(t => (0.25 * Math.Cos(t), 0.25 * Math.Sin(t))), up);
        Assert.Equal(Math.PI * 0.25 * 0.25, Quantity((await c.Call("quantities", new() { ["id"] = round["id"]!.DeepClone() }))!, "CrossSectionArea"), 6);
        var hexagon = await Read("IfcColumn", Enumerable.Range(0, 6).Select(i => (0.2 * Math.Cos(i * Math.PI / 3), 0.2 * Math.Sin(i * Math.PI / 3))), up);
        Assert.Equal(1.5 * Math.Sqrt(3) * 0.04, Quantity((await c.Call("quantities", new() { ["id"] = hexagon["id"]!.DeepClone() }))!, "CrossSectionArea"), 6);
        var notch = await Read("IfcColumn", [(0, 0), (0.4, 0), (0.4, 0.4), (0.2, 0.4), (0.2, 0.2), (0, 0.2)], up);
        Assert.Null((string?)notch["id"]);
        Assert.Contains("not a rectangle, a regular polygon or a circle", (string)notch["notes"]![0]!);
        // A footing more than four times as long as wide is a strip.
        var strip = await Read("IfcFooting", [(0, 0), (5, 0), (5, 1), (0, 1)], [0, 0, 0.5]);
        Assert.Equal(5, Quantity((await c.Call("quantities", new() { ["id"] = strip["id"]!.DeepClone() }))!, "Length"), 6);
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

/// Hands a foreign element, as an IFC import would, to the recognizers the modules registered.
sealed class Recognizing : IZensarenModule
{
    public string Id => "test.recognize";
    public string Name => "Recognizing";

    static Vec3 P(JsonNode? n) => new((double)n![0]!, (double)n[1]!, (double)n[2]!);

    public void Register(IModuleRegistry r) => r.Command("test.recognize", "Recognize", (ctx, a) =>
    {
        var e = new ForeignElement((string)a["class"]!, ctx.NewId(), null, "storey", null, (string?)a["typeName"],
            [.. a["prisms"]!.AsArray().Select(p => new ShapePrism([.. p!["outer"]!.AsArray().Select(P)], [], P(p["sweep"]), "extrusion"))]);
        var rc = new RecognitionContext(ctx.Services);
        var id = ctx.Services.All<IIfcRecognizer>().First(x => x.Takes(e.IfcClass)).Recognize(ctx, e, rc);
        return new JsonObject { ["id"] = id, ["notes"] = new JsonArray([.. rc.Notes.Select(n => (JsonNode)n)]) };
    });
}
