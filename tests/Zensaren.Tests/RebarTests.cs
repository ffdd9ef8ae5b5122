using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Rebar;

namespace Zensaren.Tests;

/// Rebar's jobs through the engine as the start joins it, then the rules they rest on.
public class RebarTests
{
    [Fact]
    public async Task AColumnTypesCageIsBuiltDrawnAndLabelled()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var column = (await c.Call("structure.addColumn", new() { ["x"] = 1, ["y"] = 1, ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.4, ["depth"] = 0.4 } }))!;
        Assert.Contains("2 to 20", await c.Refused("setColumnBars", new() { ["id"] = column["typeId"]!.DeepClone(), ["perFace"] = 1 }));
        await c.Call("setColumnBars", new() { ["id"] = column["typeId"]!.DeepClone(), ["perFace"] = 3, ["diameter"] = 0.016 });
        var bodies = (await c.Call("bodies", new() { ["ids"] = new JsonArray(column["id"]!.DeepClone()) }))!;
        // Eight bars round the faces, each hooked under the top (no column stands on it): three points, 32 triangles.
        Assert.Equal(8 * 32, (int)bodies["triangles"]!);
        var mark = (await c.Call("view.marks"))!.AsArray().Single(m => (string?)m!["element"] == (string)column["id"]! + ":columnBars")!;
        Assert.Equal(8, mark["fills"]!.AsArray().Count);
        Assert.Contains(mark["texts"]!.AsArray(), t => (string?)t!["text"] == "8⌀16");
        // The bar bending schedule, as a document's table, lists the cage: eight hooked bars of 2.967 + 0.192 m.
        var doc = (await c.Call("document.create", new() { ["template"] = new JsonObject { ["blocks"] = JsonNode.Parse("""[{"type":"table","source":"rebar"}]""") } }))!["id"]!;
        var table = (await c.Call("document.preview", new() { ["id"] = doc.DeepClone() }))!["blocks"]!.AsArray().Single(b => (string?)b!["type"] == "table")!;
        Assert.Equal(["1", "16", "L bar", "8", "3.16", "25.27"], table["rows"]![0]!.AsArray().Take(6).Select(x => (string)x!));
    }

    [Fact]
    public async Task BarsDrawnInAViewAreScheduledAndWrittenForTheBender()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        Assert.Contains("There are no bars", await c.Refused("exportBvbs"));
        Assert.Contains("not a bar shape", await c.Refused("addRebar", new() { ["viewId"] = "plan:storey", ["x"] = 0, ["y"] = 0, ["shape"] = "Z" }));
        var straight = (await c.Call("addRebar", new()
        {
            ["viewId"] = "plan:storey", ["x"] = 0, ["y"] = 0, ["shape"] = "straight", ["params"] = new JsonObject { ["length"] = 4 },
            ["diameter"] = 0.016, ["count"] = 4, ["array"] = new JsonObject { ["nx"] = 2, ["dx"] = 0.2 },
        }))!;
        Assert.Equal("8⌀16 L=4000", (string?)straight["label"]);
        await c.Call("addRebar", new()
        {
            ["viewId"] = "plan:storey", ["x"] = 0, ["y"] = 1, ["shape"] = "L", ["params"] = new JsonObject { ["a"] = 0.5, ["b"] = 2 }, ["diameter"] = 0.012, ["count"] = 3,
        });
        Assert.Contains("more than nothing", await c.Refused("addRebarRun", new() { ["viewId"] = "plan:storey", ["x1"] = 0, ["y1"] = 0, ["x2"] = 3, ["y2"] = 0, ["step"] = 0 }));
        var run = (await c.Call("addRebarRun", new()
        {
            ["viewId"] = "plan:storey", ["x1"] = 0, ["y1"] = 0, ["x2"] = 3, ["y2"] = 0, ["step"] = 0.15, ["params"] = new JsonObject { ["length"] = 2 }, ["diameter"] = 0.010, ["partition"] = "walls",
        }))!;
        Assert.Equal(21, (int)run["bars"]!);
        // Marks count from 1 in each partition: the run's is 1, kept apart from the bars' 1.
        Assert.Equal(1, (int)run["mark"]!);
        // The run is named by its bars, as it is labelled: 21 of them, not one.
        Assert.Contains(c.Diffs, d => d["nodes"]!.AsArray().Any(n => (string?)n!["name"] == "walls 1: 21⌀10/150"));

        var rows = (await c.Call("bendingSchedule"))!["rows"]!.AsArray();
        // Mark, Ø, shape, A, B, count, length, total, mass.
        var first = rows[0]!.AsArray();
        Assert.Equal([1, 16, 8, 4, 32], new[] { 0, 1, 5, 6, 7 }.Select(i => (double)first[i]!));
        Assert.Equal(Math.Round(32 * 7850 * Math.PI * 0.016 * 0.016 / 4, 2), (double)first[8]!);
        var l = rows[1]!.AsArray();
        Assert.Equal([2, 12, 500, 2000, 3, 2.5], new[] { 0, 1, 3, 4, 5, 6 }.Select(i => (double)l[i]!));
        Assert.Equal(21, (double)rows[2]![5]!);

        var bvbs = (await c.Call("exportBvbs", new() { ["index"] = "A" }))!;
        Assert.Equal(3, (int)bvbs["records"]!);
        var records = ((string)bvbs["text"]!).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("BF2D@Hj", records[0]);
        Assert.Contains("@l4000@n8@", records[0]);
        foreach (var r in records)
        {
            var at = r.LastIndexOf('C');
            Assert.Equal(96 - r[..(at + 1)].Sum(ch => ch) % 32, int.Parse(r[(at + 1)..^1]));
        }
        // A row of three bars seen end on and stirrups, drawn in a section.
        var section = (await c.Call("view.create", new() { ["kind"] = "section", ["line"] = Engine.Pts([0, -1], [6, -1]) }))!["id"]!;
        var row = (string)(await c.Call("addRebar", new() { ["viewId"] = section.DeepClone(), ["x"] = 1, ["y"] = 0.05, ["shape"] = "dot", ["diameter"] = 0.02, ["array"] = new JsonObject { ["nx"] = 3, ["dx"] = 0.1 } }))!["id"]!;
        var ties = (string)(await c.Call("addRebar", new() { ["viewId"] = section.DeepClone(), ["x"] = 1, ["y"] = 0, ["shape"] = "stirrup", ["diameter"] = 0.008, ["count"] = 20, ["step"] = 0.15 }))!["id"]!;
        // Each bar and run is drawn in the view it was laid in, with its label, and in no other.
        var inPlan = (await c.Call("view.marks", new() { ["id"] = "plan:storey" }))!.AsArray();
        var inSection = (await c.Call("view.marks", new() { ["id"] = section.DeepClone() }))!.AsArray();
        JsonNode[] Of(JsonArray marks, string id) => [.. marks.Where(m => (string?)m!["element"] == id).Select(m => m!)];
        string[] Texts(JsonArray marks, string id) => [.. Of(marks, id).SelectMany(m => m["texts"]!.AsArray().Select(t => (string)t!["text"]!))];
        Assert.Equal(2, Of(inPlan, (string)straight["id"]!).Single()["lines"]!.AsArray().Count(x => (double)x!["width"]! == 0.35));
        Assert.Contains("8⌀16 L=4000", Texts(inPlan, (string)straight["id"]!));
        Assert.Contains("21⌀10/150", Texts(inPlan, (string)run["id"]!));
        Assert.Equal(3, Of(inSection, row).Single()["fills"]!.AsArray().Count);
        Assert.Contains("3⌀20 L=3000", Texts(inSection, row));
        Assert.Contains("20⌀8/150", Texts(inSection, ties));
        Assert.Empty(Of(inPlan, row));
        Assert.Empty(Of(inSection, (string)run["id"]!));
        // A plan made for the storey becomes its own plan and keeps what was laid in plan:storey.
        var plan = (await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" }))!["id"]!;
        Assert.Single(Of((await c.Call("view.marks", new() { ["id"] = plan.DeepClone() }))!.AsArray(), (string)run["id"]!));
    }

    [Fact]
    public void ScheduleRowsTotalEachMarkDiameterAndPartition()
    {
        var rows = RebarSchedule.Rows([
            new(1, 0.012, "Straight bar", 4, 2.5, Partition: "A"), new(1, 0.012, "Straight bar", 2, 2.5, Partition: "A"),
            new(1, 0.016, "L bar", 2, 3, Partition: "B"), new(2, 0.0121, "Stirrup", 10, 1.2, true, "B"),
        ], out var total, byPartition: true);
        // Partition A's mark 1: six bars of 2.5 m in one row; each partition closes with its total.
        Assert.Equal(["A", "1", "12", "Straight bar", "6", "2.50", "15.00"], rows[0].Take(7));
        Assert.Equal("Total", rows[1][3]);
        // 12.1 mm counts with the 12s in the diameters' totals: 15 m and 12 m.
        Assert.Contains(rows, r => r[2] == "12" && r[3] == "Total" && r[6] == "27.00");
        Assert.Equal(15 * RebarShapes.MassPerMetre(0.012) + 6 * RebarShapes.MassPerMetre(0.016) + 12 * RebarShapes.MassPerMetre(0.0121), total, 9);
        Assert.Equal("Total", rows[^1][1]);
        Assert.Empty(RebarSchedule.Rows([], out _));
    }

    [Fact]
    public void BvbsLegsCountBendsAndTurnedBackHooks()
    {
        var l = new RebarSpec("L", new() { ["a"] = 0.5, ["b"] = 2 }, null, 0.012, null, null, 0, false, false, null);
        // Each leg gains half a diameter at the bend, and turns left to the next.
        Assert.Equal([(506, 90), (2006, 0)], RebarBvbs.Legs(l).Select(x => (Math.Round(x.Length), x.SwivelDeg)));
        var hooked = l with { HookEnd = new Hook(180, 0.1) };
        Assert.Equal((106, 0), RebarBvbs.Legs(hooked).Select(x => (Math.Round(x.Length), x.SwivelDeg)).Last());
        // A 90° hook is bent as one more leg, turned left from the last.
        Assert.Equal([(506, 90), (2012, 90), (106, 0)], RebarBvbs.Legs(l with { HookEnd = new Hook(90, 0.1) }).Select(x => (Math.Round(x.Length), x.SwivelDeg)));
        var record = RebarBvbs.Record("P@1", "Plan\n", "", 3, l, 5, "B500B");
        Assert.StartsWith("BF2D@HjP 1@rPlan@i@p3@l2500@n5@", record);
        Assert.EndsWith("@", record);
    }

    [Fact]
    public void LabelStylePatchesKeepWhatIsLeftAndRefuseWhatIsNot()
    {
        var now = LabelStyle.Patch(null, JsonNode.Parse("""{"parts":"count diameter step","side":"below","offset":10}"""))!;
        Assert.Equal(3, now["parts"]!.AsArray().Count);
        // A null field drops that override alone; yes for the leader is no entry at all.
        var less = LabelStyle.Patch(now, JsonNode.Parse("""{"side":null,"leader":true}"""))!;
        Assert.False(less.ContainsKey("side"));
        Assert.False(less.ContainsKey("leader"));
        Assert.Null(LabelStyle.Patch(now, null));
        Assert.Throws<CommandException>(() => LabelStyle.Patch(now, JsonNode.Parse("""{"offset":200}""")));
        Assert.Throws<CommandException>(() => LabelStyle.Patch(now, JsonNode.Parse("""{"parts":["count","weight"]}""")));
        Assert.Throws<CommandException>(() => LabelStyle.Patch(now, JsonNode.Parse("""{"colour":"red"}""")));
        var style = LabelStyle.Default("stirrups").Apply(now);
        Assert.Equal("12⌀16/150", style.Text(new LabelFacts("12", 0.016, "150")));
        Assert.Equal(30, LabelStyle.AngleOf("angle:30"));
    }
}
