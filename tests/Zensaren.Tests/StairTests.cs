/*
 * Tests stairs at two levels. Through the engine, addStair, stairRules, rules.check and
 * applyStairRules show how a stair type's own rules are compared with the project's, and how a
 * stair is drawn, measured and exported. Directly, StairChecks, StairBuilder.RisersFor,
 * StairRuleSection and StairPlan are fed Resolved stairs built by hand in Straight. As the
 * assertions read the residential set, its riser target is 175 mm and its risers must lie within
 * 150–190 mm.
 */
using System.Text.Json.Nodes;
using Zensaren.Architecture.Stairs;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Tests;

/// Stairs through the engine: their rules, the check that names a stair breaking them, their plan symbol;
/// then the rules they rest on.
public class StairTests
{
    [Fact]
    public async Task AStairIsCheckedByItsRulesAndDrawnInPlan()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        Assert.Equal(0.17, (double)(await c.Call("stairRules", new() { ["set"] = "public" }))!["riserMax"]!);
        // A riserMax of 0.5 given as the stair's own rules is refused outright.
        Assert.Contains("riserMax", await c.Refused("addStair", new() { ["x"] = 0, ["y"] = 0, ["rules"] = new JsonObject { ["riserMax"] = 0.5 } }));
        var drawn = (string)(await c.Call("addStair", new() { ["x"] = 1, ["y"] = 1, ["width"] = 1, ["height"] = 3,
            ["symbols"] = new JsonObject { ["numbers"] = true, ["up"] = true, ["label"] = false } }))!["id"]!;
        // 14 risers over 3 m: 214 mm, within the type's own 220 mm but not the project's 190 mm.
        var steep = await c.Call("addStair", new() { ["x"] = 5, ["y"] = 1, ["angle"] = 90, ["width"] = 1, ["height"] = 3, ["risers"] = 14,
            ["rules"] = new JsonObject { ["set"] = "residential", ["riserMax"] = 0.22 } });
        // Before applyStairRules, rules.check reports the steep stair's type, whose riserMax 0.22
        // differs from the project's 0.19, and not yet its 214 mm riser. After one type is
        // changed, the check moves to the stair itself and names the riser outside 150–190 mm.
        var found = (await c.Call("rules.check"))!.AsArray();
        Assert.Contains(found, f => (string?)f!["id"] == (string?)steep!["typeId"] && ((string)f["message"]!).Contains("riserMax 0.22 (rules 0.19)"));
        Assert.DoesNotContain(found, f => ((string)f!["message"]!).Contains("riser 214"));
        Assert.Equal(1, (int)(await c.Call("applyStairRules"))!["changed"]!);
        found = (await c.Call("rules.check"))!.AsArray();
        Assert.Contains(found, f => (string?)f!["id"] == (string?)steep!["id"] && ((string)f["message"]!).Contains("the riser 214 mm lies outside 150–190 mm"));
        // The first stair, 17 risers of about 176 mm, keeps within the rules and is never
        // reported.
        Assert.DoesNotContain(found, f => (string?)f!["id"] == drawn);

        var mark = (await c.Call("view.marks"))!.AsArray().Single(m => (string?)m!["element"] == drawn)!;
        var texts = mark["texts"]!.AsArray().Select(t => (string)t!["text"]!).ToList();
        // 3 m at the residential target of 175 mm: 17 risers, numbered, and UP at the foot.
        Assert.Equal([.. Enumerable.Range(1, 17).Select(i => i.ToString()), "UP"], texts);
        var layers = mark["lines"]!.AsArray().Select(l => (string)l!["layer"]!).ToList();
        Assert.Contains("STAIR", layers);
        Assert.Contains("STAIR-OVERHEAD", layers);
    }

    [Fact]
    public async Task AStairHasABodyOfItsStepsAndExportsItsFlight()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var id = (string)(await c.Call("addStair", new() { ["x"] = 1, ["y"] = 1, ["width"] = 1, ["height"] = 3 }))!["id"]!;
        var flight = (await c.Call("quantities", new() { ["id"] = id }))!.AsArray().Single(s => (string?)s!["name"] == "Qto_StairFlightBaseQuantities")!;
        // 17 steps of 3/17 m by 0.28 m, 1 m wide: the side holds 1 + 2 + … + 17 = 153 of those rectangles.
        Assert.Equal(153 * 0.28 * 3 / 17, (double)flight["quantities"]!.AsArray().Single(q => (string?)q!["name"] == "GrossVolume")!["value"]!, 4);
        var ifc = (string)(await c.Call("export.ifc", new() { ["grouped"] = true }))!["text"]!;
        // The grouped IFC writes the flight as its id with /flight:0, 17 risers and 17 treads, a
        // riser of 3/17 to ten places, a 0.28 tread and the straight type.
        Assert.Contains($"'{id}/flight:0',17,17,0.1764705882,0.28,.STRAIGHT.);", ifc);
    }

    /// <summary>
    /// Builds a Resolved stair by hand: one Flight with the given riser count, and width, tread,
    /// riser and count set on the Resolved itself. The checks thus get exact figures without going
    /// through StairBuilder.
    /// </summary>
    static Resolved Straight(int risers, double riser, double tread = 0.28, double width = 1) =>
        new(new StairSpec("straight", width, tread, StairRules.Residential),
            [new Flight(new Vec2(0, 0), new Vec2(1, 0), new Vec2(0, 1), risers, 0)], width, tread, riser, risers);

    [Fact]
    public void StairsBreakTheirRulesBandByBand()
    {
        // The second word of each Broken message names the band broken. 14 risers of 214 mm break
        // riser and step. A 0.35 m tread breaks tread and step. 0.8 m breaks width alone, and 20
        // risers break only the flight's riser count.
        Assert.Empty(StairChecks.Broken(Straight(17, 0.175), StairRules.Residential));
        Assert.Equal(["riser", "step"], StairChecks.Broken(Straight(14, 0.214), StairRules.Residential).Select(s => s.Split(' ')[1]));
        Assert.Equal(["tread", "step"], StairChecks.Broken(Straight(17, 0.175, tread: 0.35), StairRules.Residential).Select(s => s.Split(' ')[1]));
        Assert.Contains("width", Assert.Single(StairChecks.Broken(Straight(17, 0.175, width: 0.8), StairRules.Residential)));
        Assert.Contains("20 risers", Assert.Single(StairChecks.Broken(Straight(20, 0.16), StairRules.Residential)));
        // The risers a height takes: the nearest to the target, more where that riser would be above the most.
        Assert.Equal(17, StairBuilder.RisersFor(3, StairRules.Residential));
        // 3 m over 175 mm is 17.14, so 17 risers of about 176 mm. 1.1 m over 175 mm is 6.29, so 6
        // risers of about 183 mm, still under 190 mm.
        Assert.Equal(6, StairBuilder.RisersFor(1.1, StairRules.Residential));
    }

    [Fact]
    public void RuleSectionsAreMadeWholeAndTheirBandsHeld()
    {
        var section = new StairRuleSection();
        // Check returns the known sets in a fixed order, followed by extra ones like loft. Each is
        // filled with defaults, so loft gains a treadTarget. A non-number such as wide becomes
        // 0.25, and an entry that is not an object, like broken, is dropped.
        var whole = section.Check(new JsonObject
        {
            ["residential"] = new JsonObject { ["riserMax"] = 0.18, ["treadMin"] = "wide" },
            ["loft"] = new JsonObject { ["riserMax"] = 0.22 },
            ["broken"] = 3,
        });
        Assert.Equal(["residential", "public", "entrance", "ramp", "loft"], whole.Select(p => p.Key));
        Assert.Equal(0.18, (double)whole["residential"]!["riserMax"]!);
        Assert.Equal(0.25, (double)whole["residential"]!["treadMin"]!);
        Assert.Equal(0.28, (double)whole["loft"]!["treadTarget"]!);
        // A riserMin above the set's riserMax is refused, and so is a maxRisers of zero.
        Assert.Contains("least value is above its most", Assert.Throws<CommandException>(() =>
            section.Check(new JsonObject { ["public"] = new JsonObject { ["riserMin"] = 0.2 } })).Message);
        Assert.Throws<CommandException>(() => section.Check(new JsonObject { ["ramp"] = new JsonObject { ["maxRisers"] = 0 } }));
    }

    [Fact]
    public void APlanCutLeavesThePartAboveDashedHiddenOrWhole()
    {
        // Ten risers of 0.2 m at the default 0.28 m tread.
        var r = Straight(10, 0.2);
        var uncut = StairPlan.Of(r, null, "dashed", "zigzag", 0.1);
        Assert.Empty(uncut.Breaks);
        Assert.Single(uncut.Lines, l => l.Closed);
        Assert.DoesNotContain(uncut.Lines.Concat(uncut.Walk), l => l.Above);
        // A cut at 1 m passes the fifth riser's top: 1.4 m up the flight.
        var dashed = StairPlan.Of(r, 1.0, "dashed", "zigzag", 0.1);
        Assert.Equal(1.4, Assert.Single(dashed.Breaks)[0].X, 9);
        // Dashed mode marks the five risers above the cut, the sixth to the tenth, as Above lines
        // running across the flight at a single x.
        Assert.Equal(5, dashed.Lines.Count(l => l.Above && l.Points[0].X == l.Points[1].X));
        // Hidden mode draws nothing past the 1.4 m break, and its straight break is a single
        // two-point line. Whole mode draws the part above as ordinary lines.
        var hidden = StairPlan.Of(r, 1.0, "hidden", "straight", 0.1);
        Assert.DoesNotContain(hidden.Lines.Concat(hidden.Walk), l => l.Points.Any(p => p.X > 1.4 + 1e-9));
        Assert.Equal(2, Assert.Single(hidden.Breaks).Length);
        Assert.DoesNotContain(StairPlan.Of(r, 1.0, "whole", "none", 0.1).Lines, l => l.Above);
    }
}
