/*
 * Checks live measures across two clients. One edits terrain while the other defines measures and
 * watches on it. The owner reads values when it defines or gets a measure, and it is told of later
 * changes through measure and watch events. The test also covers removal and the refusals for
 * unknown names.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Tests;

/// Live measures and watches: defined by a client, recomputed when the model changes.
public class MeasureTests
{
    [Fact]
    public async Task MeasuresFollowTheirElementAndWatchesReportItsChanges()
    {
        await using var engine = await Engine.Start();
        await using var owner = await engine.Connect();
        await using var editor = await engine.Connect();
        // The terrain's points lie at heights 1 to 3, and depth 2 reaches down from 1 to −1. Those
        // are the box's z bounds.
        var t = (string)(await editor.Call("addTerrain", new() { ["points"] = Engine.Pts([0, 0, 1], [10, 0, 1], [0, 10, 3]), ["depth"] = 2 }))!["id"]!;
        var box = (await owner.Call("measure.define", new() { ["name"] = $"element.{t}.bbox" }))!;
        Assert.Equal(3, (double)box["value"]![1]![2]!);
        Assert.Equal(-1, (double)box["value"]![0]![2]!);
        var depth = (await owner.Call("measure.define", new() { ["name"] = "double depth", ["expr"] = "attr.depth * 2", ["id"] = t }))!;
        Assert.Equal(4, (double)depth["value"]!);
        // A broken expression is still stored, with a null value and an error. That is why the
        // list below counts three measures.
        var bad = (await owner.Call("measure.define", new() { ["name"] = "bad", ["expr"] = "attr.depth * (2", ["id"] = t }))!;
        Assert.Null(bad["value"]);
        Assert.Contains("not closed", (string?)bad["error"]);
        Assert.Equal(3, (await owner.Call("measure.list"))!["measures"]!.AsArray().Count);
        Assert.Equal(4, (double)(await owner.Call("measure.get", new() { ["name"] = "double depth" }))!["value"]!);
        var watch = (string)(await owner.Call("measure.watch", new() { ["ids"] = new JsonArray(t) }))!["watch"]!;

        await editor.Call("updateTerrain", new() { ["id"] = t, ["depth"] = 5 });
        JsonObject m;
        // Events for other measures may come first, so the loop skips them. Depth 5 gives 5 × 2 =
        // 10, where it was 2 × 2 = 4.
        do m = (JsonObject)owner.Event("measure")["data"]!; while ((string?)m["name"] != "double depth");
        Assert.Equal(10, (double)m["value"]!);
        Assert.Equal(4, (double)m["was"]!);
        Assert.Equal(t, (string?)owner.Event("watch")["data"]!["ids"]![0]);

        Assert.True((bool)(await owner.Call("measure.unwatch", new() { ["watch"] = watch }))!["removed"]!);
        Assert.True((bool)(await owner.Call("measure.remove", new() { ["name"] = "bad" }))!["removed"]!);
        Assert.Contains("no measure", await owner.Refused("measure.get", new() { ["name"] = "bad" }));
        // A name without an expression must be a built-in. Height and storey.elevation are
        // refused.
        Assert.Contains("no built-in", await owner.Refused("measure.define", new() { ["name"] = "height" }));
        Assert.Contains("no built-in", await owner.Refused("measure.define", new() { ["name"] = "storey.elevation" }));
    }
}
