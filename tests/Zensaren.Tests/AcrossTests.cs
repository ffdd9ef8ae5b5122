/*
 * A stair added through the engine gets a mark in the default view. A plan created on the default
 * storey with a layers list holding "stairs" gives none for it.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Tests;

/// Jobs that run across the modules: one module's elements in the platform's views.
public class AcrossTests
{
    [Fact]
    public async Task APlanThatHidesTheStairsLayerMarksNoStair()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var stair = (string)(await c.Call("addStair", new() { ["x"] = 1, ["y"] = 1, ["width"] = 1, ["height"] = 3 }))!["id"]!;
        // Without an id, view.marks reads the default view. The stair shows up there, so its
        // absence below comes from the new plan.
        Assert.Contains((await c.Call("view.marks"))!.AsArray(), m => (string?)m!["element"] == stair);
        var bare = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey", ["layers"] = new JsonArray("stairs") }))!["id"]!;
        Assert.DoesNotContain((await c.Call("view.marks", new() { ["id"] = bare }))!.AsArray(), m => (string?)m!["element"] == stair);
    }
}
