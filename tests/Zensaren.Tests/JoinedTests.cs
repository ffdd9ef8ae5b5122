/*
 * Runs end-to-end jobs that cross modules, all through one engine client per test. Structure
 * elements are tagged and moved, MEP systems get tags, arched beams are mirrored, and a split beam
 * hands its bars to the right piece. Results are read back over calls such as view.marks and
 * quantities, or straight from the session's model.
 */
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Tests;

/// Jobs that run across the modules now joined: one module's command on another's elements.
public class JoinedTests
{
    /// <summary>
    /// Builds the two-number JSON array that the calls take as a point.
    /// </summary>
    static JsonArray P(double x, double y) => new(x, y);

    [Fact]
    public async Task AColumnAndARadiatorAreTaggedBesideThemAndMoveWithTheirTags()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // The column stands at x 20 and the heating system runs from the origin to (4, 0). Its
        // source, endpoint and run ids come back in the result.
        var column = (await c.Call("structure.addColumn", new() { ["x"] = 20, ["y"] = 0 }))!;
        var sys = (await c.Call("placeSystem", new() { ["service"] = "heating", ["x"] = 0, ["y"] = 0, ["to"] = P(4, 0) }))!;
        var view = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" }))!["id"]!;
        await c.Call("addTag", new() { ["viewId"] = view, ["element"] = (string)sys["sourceId"]!, ["field"] = "{name}" });
        // The kind's field is remembered now: these two are placed all the same, two paper centimetres left of their element.
        var onColumn = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = (string)column["id"]!, ["field"] = "{name}" }))!["id"]!;
        var onRadiator = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = (string)sys["endpointId"]!, ["field"] = "{name}" }))!["id"]!;
        // Reads the view's marks, picks the one whose element is the given tag, and returns its
        // first text's position as JSON.
        async Task<string> At(string tag) => (await c.Call("view.marks", new() { ["id"] = view }))!.AsArray()
            .Single(m => (string?)m!["element"] == tag)!["texts"]![0]!["at"]!.ToJsonString();
        // Each tag sits 2 left of its element: 20 − 2 = 18 for the column and 4 − 2 = 2 for the
        // radiator.
        Assert.Equal("[18,0]", await At(onColumn));
        Assert.Equal("[2,0]", await At(onRadiator));

        await c.Call("move", new() { ["ids"] = new JsonArray(column["id"]!.DeepClone()), ["by"] = P(0, 1) });
        // Moving the column by (0, 1) brings its tag from [18,0] to [18,1].
        Assert.Equal("[18,1]", await At(onColumn));
        await c.Call("move", new() { ["ids"] = new JsonArray(onRadiator), ["by"] = P(0, 1) });
        // With copy set, move leaves the column in place and returns the new element's id, which
        // is then asked for its quantities.
        var copy = (string)(await c.Call("move", new() { ["ids"] = new JsonArray(column["id"]!.DeepClone()), ["by"] = P(3, 0), ["copy"] = true }))!["ids"]![0]!;
        var q = (await c.Call("quantities", new() { ["id"] = copy }))![0]!["quantities"]![0]!;
        Assert.Equal(3, (double)q["value"]!);
    }

    [Fact]
    public async Task AColumnTaggedInASectionIsTaggedWhereTheSectionDrawsIt()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var column = (string)(await c.Call("structure.addColumn", new() { ["x"] = 20, ["y"] = 0 }))!["id"]!;
        var section = (string)(await c.Call("view.create", new() { ["kind"] = "section", ["line"] = new JsonArray(P(8, -2), P(28, -2)) }))!["id"]!;
        var tag = (string)(await c.Call("addTag", new() { ["viewId"] = section, ["element"] = column, ["field"] = "{name}" }))!["id"]!;
        var mark = (await c.Call("view.marks", new() { ["id"] = section }))!.AsArray().Single(m => (string?)m!["element"] == tag)!;
        // 12 m along the section's line, at the storey's level; the tag two paper centimetres to its left.
        Assert.Equal("[10,0]", mark["texts"]![0]!["at"]!.ToJsonString());
    }

    [Fact]
    public async Task AnArchedBeamMirroredStillBowsAwayFromItsChord()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // The third point (3, 1) is the arch's middle, 1 above the chord from (0, 0) to (6, 0).
        var beam = (await c.Call("structure.addBeam", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0, ["x3"] = 3, ["y3"] = 1 }))!["id"]!.DeepClone();
        // Mirroring about (10, 0) flips x, so the middle goes from 3 to 2 × 10 − 3 = 17 while y
        // stays 1. The copy mirrors that result about the origin, giving −17.
        await c.Call("move", new() { ["ids"] = new JsonArray(beam.DeepClone()), ["mirror"] = true, ["about"] = P(10, 0) });
        var copy = (string)(await c.Call("move", new() { ["ids"] = new JsonArray(beam.DeepClone()), ["mirror"] = true, ["about"] = P(0, 0), ["copy"] = true }))!["ids"]![0]!;
        MidIs(engine, (string)beam!, 17, 1);
        MidIs(engine, copy, -17, 1);
    }

    [Fact]
    public async Task ABeamSplitHandsItsBarsToThePiecesTheyLieIn()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // The beam runs from x 20 to 26 along y 0, and the section line runs with it from x 18.
        var beam = (string)(await c.Call("structure.addBeam", new() { ["x1"] = 20, ["y1"] = 0, ["x2"] = 26, ["y2"] = 0 }))!["id"]!;
        // One bar drawn in the plan, one in a section along the beam, 7 m from the section line's start.
        var section = (string)(await c.Call("view.create", new() { ["kind"] = "section", ["line"] = new JsonArray(P(18, 0), P(28, 0)) }))!["id"]!;
        async Task<string> Bar(string view, double x, double y) => (string)(await c.Call("addRebar", new()
        {
            ["viewId"] = view, ["x"] = x, ["y"] = y, ["params"] = new JsonObject { ["length"] = 0.8 }, ["diameter"] = 0.012, ["host"] = beam,
        }))!["id"]!;
        // The plan bar lies at x 21. The section bar, 7 along a line starting at 18, lies at x 25.
        var (near, far) = (await Bar("plan:storey", 21, 0), await Bar(section, 7, 2.8));
        // Splitting at x 23 leaves 21 in the first piece, which keeps the beam's id, and puts 25
        // in the second piece, ids[1]. The point is 0.1 off the axis.
        var ids = (await c.Call("split", new() { ["id"] = beam, ["at"] = P(23, 0.1) }))!["ids"]!.AsArray().Select(x => (string)x!).ToList();
        var m = engine.Hub.Session.Data;
        Assert.Equal([beam, ids[1]], [m.Get(near)!.Str("host")!, m.Get(far)!.Str("host")!]);
        // The second piece is of the beam's type: 3 m of its 30 × 50 section.
        Assert.Equal(0.45, (double)(await c.Call("quantities", new() { ["id"] = ids[1] }))![0]!["quantities"]![3]!["value"]!, 9);
    }

    /// <summary>
    /// Takes the element's curve from the session's model, evaluates it at parameter 0.5, and
    /// rounds to six places so small float error does not fail the comparison.
    /// </summary>
    static void MidIs(Engine engine, string id, double x, double y)
    {
        var mid = PathCurve.Of(engine.Hub.Session.Data.Get(id)!).PointAt(0.5);
        Assert.Equal((x, y), (Math.Round(mid.X, 6), Math.Round(mid.Y, 6)));
    }
}
