/*
 * Exercises the structural analysis in two ways: through the engine's commands, and directly on
 * the solver types. In the first way, a model is built on the storey "storey" with the structure
 * and analysis commands, run, and its reported numbers are compared with hand formulas; refusals
 * are matched by a fragment of their message. In the second, small problems are built in memory: a
 * 3×3 system for both factorizers, a 6 m bar between two nodes, and load cases for the combination
 * rules. The last group checks how table cells are read for numbers and units.
 */
using System.Text.Json.Nodes;
using Zensaren.Analysis;
using Zensaren.Analysis.Solver;
using Zensaren.Geometry;
using CommandException = Zensaren.Platform.CommandException;
using TableImport = Zensaren.Platform.TableImport;
using TableUnits = Zensaren.Platform.TableUnits;

namespace Zensaren.Tests;

/// The structural analysis: its factorizers, the frame solver's bars, the combinations.
public class AnalysisTests
{
    /// <summary>
    /// Section object in the shape structure.addColumn and structure.addBeam read under "section":
    /// a rectangle of width and depth in metres.
    /// </summary>
    static JsonObject Rect(double w, double d) => new() { ["kind"] = "rectangle", ["width"] = w, ["depth"] = d };

    /// Two columns 3 m tall and a 6 m beam on them, of C30/37; a 20 kN point load at midspan in G1
    /// (permanent) and 10 kN/m along the beam in Q1 (imposed, category A).
    static async Task<(string Beam, string G, string Q)> Portal(Engine.Client c)
    {
        // Two columns at x = 0 and x = 6 on y = 0. The beam below runs between their axes.
        foreach (var x in new[] { 0, 6 })
            await c.Call("structure.addColumn", new() { ["x"] = x, ["y"] = 0, ["section"] = Rect(0.3, 0.3), ["material"] = "Concrete C30/37" });
        var beam = (string)(await c.Call("structure.addBeam", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0, ["section"] = Rect(0.3, 0.5), ["material"] = "Concrete C30/37" }))!["id"]!;
        var g = (string)(await c.Call("analysis.addCase", new() { ["code"] = "G1", ["name"] = "Finishes", ["actionType"] = "PERMANENT_G" }))!["id"]!;
        var q = (string)(await c.Call("analysis.addCase", new() { ["code"] = "Q1", ["name"] = "Imposed", ["category"] = "A" }))!["id"]!;
        // "g1" is refused as already taken after "G1", so codes are compared without regard to
        // case.
        Assert.Contains("already", await c.Refused("analysis.addCase", new() { ["code"] = "g1" }));
        // The point load names its case by id and the line load by its code ("caseName"), so both
        // ways are exercised. z = 3 sets the load at the frame's top.
        await c.Call("analysis.addPointLoad", new() { ["caseId"] = g, ["storeyId"] = "storey", ["value"] = 20, ["at"] = new JsonArray(3, 0), ["z"] = 3 });
        // 10 kN/m over the 6 m beam is 60 kN, the vertical reaction sum checked for the second
        // case.
        await c.Call("analysis.addLineLoad", new() { ["caseName"] = "Q1", ["storeyId"] = "storey", ["value"] = 10, ["a"] = new JsonArray(0, 0), ["b"] = new JsonArray(6, 0), ["z"] = 3 });
        return (beam, g, q);
    }

    [Fact]
    public async Task APortalFramesCasesBalanceItsBeamGivesTheHandCalculationsAndItsCombinationsEnvelopeAndDiagramRead()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var (beam, g, q) = await Portal(c);
        // The run's whole JSON is passed as the failure message, so a failed run shows its notes.
        var run = (await c.Call("analysis.run"))!;
        Assert.True((bool)run["ok"]!, run.ToJsonString());
        foreach (var k in run["cases"]!.AsArray())
            Assert.True((bool)k!["balanced"]!);
        // Index 2 is the vertical component: G1's 20 kN acting downward sums to −20. Q1's
        // reactions push up, +60.
        Assert.Equal(-20, (double)run["cases"]![0]!["sumLoads"]![2]!, 6);
        Assert.Equal(60, (double)run["cases"]![1]!["sumReactions"]![2]!, 6);
        // The beam's ends are pinned on the columns: a simple span. E = 33 GPa, G = E/2.4, shear area 5/6 A.
        double ei = 33e6 * 0.3 * Math.Pow(0.5, 3) / 12, gas = 33e6 / 2.4 * 5 / 6 * 0.15;
        // With those values, EI = 33e6·0.3·0.125/12 = 103 125 kN·m² and G·As = 13.75e6·5/6·0.15 ≈
        // 1.72e6 kN.
        var point = (await c.Call("analysis.results", new() { ["case"] = g, ["elementId"] = beam }))!["frames"]![0]!;
        // Station 5 is read as midspan, where PL/4 = 20·6/4 = 30 kN·m.
        Assert.Equal(20 * 6 / 4.0, (double)point["stations"]![5]!["M3"]!, 4);
        // Bending plus shear: 20·216/(48·103 125) ≈ 8.73e-4 plus 120/(4·1.72e6) ≈ 1.75e-5, about
        // 8.9e-4 m.
        Assert.Equal(20 * 216 / (48 * ei) + 20 * 6 / (4 * gas), (double)point["deflection"]!["max"]!, 7);
        var line = (await c.Call("analysis.results", new() { ["case"] = "Q1", ["elementId"] = beam }))!["frames"]![0]!;
        // The results take the case by code here ("Q1") and by id above; wL²/8 = 10·36/8 = 45
        // kN·m.
        Assert.Equal(10 * 36 / 8.0, (double)line["stations"]![5]!["M3"]!, 4);
        // Uniform load, bending plus shear: 5wL⁴/384EI plus wL²/8GAs.
        Assert.Equal(5 * 10 * Math.Pow(6, 4) / (384 * ei) + 10 * 36 / (8 * gas), (double)line["deflection"]!["max"]!, 7);
        // An unknown case code is refused by name.
        Assert.Contains("no load case", await c.Refused("analysis.results", new() { ["case"] = "Q9" }));
        // Two ULS sums, then the three SLS sums with Q1 at 1, 0.5 and 0.3, in this order.
        Assert.Equal(["1.35 G1 + 1.5 Q1", "1.35 G1", "G1 + Q1", "G1 + 0.5 Q1", "G1 + 0.3 Q1"],
            run["combinations"]!.AsArray().Select(x => (string)x!["name"]!));
        // The ULS envelope's greatest midspan moment is 1.35·30 + 1.5·45.
        var uls = (await c.Call("analysis.results", new() { ["envelope"] = "uls", ["elementId"] = beam }))!;
        // 1.35·30 + 1.5·45 = 40.5 + 67.5 = 108 kN·m.
        Assert.Equal(108, (double)uls["frames"]![0]!["extremes"]!["M3"]!["max"]!, 4);
        Assert.Contains("„uls” or „sls”", await c.Refused("analysis.results", new() { ["envelope"] = "alr" }));
        // A combination is named by its key, here "slsc/" and Q1's id. G1 + Q1 at midspan gives 30
        // + 45 = 75 kN·m.
        var diagram = (await c.Call("analysis.diagram", new() { ["combination"] = "slsc/" + q, ["quantity"] = "M3", ["elementId"] = beam }))!;
        Assert.Equal(75, (double)diagram["max"]!, 4);
        Assert.Equal("kN·m", (string?)diagram["unit"]);
        // An unknown quantity name is refused before the case is looked at.
        Assert.Contains("not a quantity", await c.Refused("analysis.diagram", new() { ["case"] = q, ["quantity"] = "M9" }));
    }

    [Fact]
    public async Task ABeamBorneOnAnothersMiddleSplitsItAndLoadsItThere()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        foreach (var (x, y) in new[] { (0, 0), (6, 0), (3, 4) })
            await c.Call("structure.addColumn", new() { ["x"] = x, ["y"] = y, ["material"] = "Steel S355", ["section"] = new JsonObject { ["kind"] = "I", ["width"] = 0.2, ["depth"] = 0.3, ["web"] = 0.01, ["flange"] = 0.015 } });
        // DeepClone detaches the id node from the result object; System.Text.Json refuses to put a
        // node that still has a parent into another object.
        var primary = (await c.Call("structure.addBeam", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0, ["material"] = "Steel S355" }))!["id"]!.DeepClone();
        var secondary = (await c.Call("structure.addBeam", new() { ["x1"] = 3, ["y1"] = 0, ["x2"] = 3, ["y2"] = 4, ["material"] = "Steel S355" }))!["id"]!.DeepClone();
        // The secondary's i end sits on the primary's middle at (3, 0). Pinned there, it hands
        // over shear but no moment.
        await c.Call("analysis.setReleases", new() { ["id"] = secondary, ["i"] = "pinned" });
        await c.Call("analysis.addCase", new() { ["code"] = "Q" });
        // 10 kN at (3, 2) is the middle of the 4 m secondary, so 5 kN goes to each of its ends.
        await c.Call("analysis.addPointLoad", new() { ["caseName"] = "Q", ["storeyId"] = "storey", ["value"] = 10, ["at"] = new JsonArray(3, 2), ["z"] = 3 });
        // The secondary beam gives half its load to the primary's middle: 5 kN over 6 m, 7.5 kN·m there.
        var frame = (await c.Call("analysis.results", new() { ["case"] = "Q", ["elementId"] = primary }))!["frames"]!.AsArray().Single()!;
        // The primary comes back as one frame of its full 6 m, though it is split at its middle
        // for the analysis.
        Assert.Equal(6, (double)frame["length"]!, 9);
        // 5 kN at midspan of 6 m: PL/4 = 5·6/4 = 7.5 kN·m.
        Assert.Equal(7.5, (double)frame["stations"]![5]!["M3"]!, 4);
        Assert.Equal(7.5, (double)frame["extremes"]!["M3"]!["max"]!, 4);
        // A line load left at the storey's floor (its z forgotten) finds nothing under it: one load, however it is stepped.
        await c.Call("analysis.addLineLoad", new() { ["caseName"] = "Q", ["storeyId"] = "storey", ["value"] = 1, ["a"] = new JsonArray(0, 2), ["b"] = new JsonArray(5, 2) });
        // 1 kN/m over the 5 m from (0, 2) to (5, 2) is the 5 kN the note reports.
        Assert.Contains((await c.Call("analysis.run"))!["notes"]!.AsArray(), n => ((string)n!).Contains("5 kN of 1 load find nothing"));
    }

    [Fact]
    public async Task ASlabOnFourColumnsIsMeshedAndItsContoursRead()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // The columns' heads pinned, so the slab turns freely over them.
        foreach (var (x, y) in new[] { (0, 0), (6, 0), (6, 6), (0, 6) })
        {
            var column = (await c.Call("structure.addColumn", new() { ["x"] = x, ["y"] = y, ["material"] = "Concrete C30/37" }))!["id"]!.DeepClone();
            // The j end, each column's head, is pinned.
            await c.Call("analysis.setReleases", new() { ["id"] = column, ["j"] = "pinned" });
        }
        // "loose" is refused, and the message asks for six flags. The check stops before "z3" has
        // to be an element here.
        Assert.Contains("six flags", await c.Refused("analysis.setReleases", new() { ["id"] = "z3", ["j"] = "loose" }));
        // A 6 × 6 m slab at offset 3, one concrete core layer 0.2 m thick, level with the column
        // heads.
        var slab = (string)(await c.Call("addFloor", new()
        {
            ["points"] = new JsonArray(new JsonArray(0, 0), new JsonArray(6, 0), new JsonArray(6, 6), new JsonArray(0, 6)), ["offset"] = 3,
            ["layers"] = new JsonArray(new JsonObject { ["material"] = "Concrete C30/37", ["thickness"] = 0.2, ["core"] = true }),
        }))!["id"]!;
        await c.Call("analysis.addCase", new() { ["code"] = "Q" });
        // 5 kN/m² over 36 m² is the −180 kN sum checked below.
        await c.Call("analysis.addAreaLoad", new() { ["caseName"] = "Q", ["storeyId"] = "storey", ["value"] = 5, ["z"] = 3,
            ["points"] = new JsonArray(new JsonArray(0, 0), new JsonArray(6, 0), new JsonArray(6, 6), new JsonArray(0, 6)) });
        var run = (await c.Call("analysis.run"))!;
        Assert.True((bool)run["ok"]!, run.ToJsonString());
        // 144 quads are a 12 × 12 grid over 6 m, 0.5 m each. Its 13 × 13 = 169 nodes are the
        // positions counted below.
        Assert.Equal(144, (int)run["shells"]!["quads"]!);
        var k = run["cases"]![0]!;
        Assert.True((bool)k["balanced"]!);
        Assert.Equal(-180, (double)k["sumLoads"]![2]!, 6);
        // Held at its corners only, the slab sags most at its middle.
        var w = (await c.Call("analysis.contours", new() { ["case"] = "Q", ["shellId"] = slab, ["quantity"] = "w" }))!;
        var surface = w["surfaces"]![0]!;
        // Positions are flat x, y, z triples, one per node.
        Assert.Equal(169 * 3, surface["positions"]!.AsArray().Count);
        var values = surface["values"]!.AsArray().Select(v => (double)v!).ToList();
        var positions = surface["positions"]!.AsArray().Select(v => (double)v!).ToList();
        int lowest = values.IndexOf(values.Min());
        // The node of least w, found by its index i, has x and y at 3i and 3i + 1: the slab's
        // centre (3, 3).
        Assert.Equal((3.0, 3.0), (positions[3 * lowest], positions[3 * lowest + 1]));
        // A square plate on its corners: w ≈ 0.0258·q·a⁴/D at its middle (Timoshenko's plates).
        double d = 33e6 * 0.008 / (12 * (1 - 0.04));
        // D = E·t³/(12(1 − ν²)) with t = 0.2 (0.008 = t³) and ν = 0.2 (0.04 = ν²) gives about 22
        // 917 kN·m. Then w ≈ 0.0258·5·1296/D ≈ 0.0073 m, within 0.0004.
        Assert.Equal(0.0258 * 5 * Math.Pow(6, 4) / d, -values.Min(), 0.0004);
        // Of w and wz, only the first is accepted as a quantity.
        Assert.Contains("Say the quantity", await c.Refused("analysis.contours", new() { ["case"] = "Q", ["quantity"] = "wz" }));
        // Four timber walls under its edges: wall panels when the options take walls, their own weight (ρ 420) in the reactions or the notes.
        var wall = (await c.Call("addWall", new() { ["points"] = Engine.Pts([0, 0], [6, 0], [6, 6], [0, 6]), ["closed"] = true, ["height"] = 3,
            ["layers"] = new JsonArray(new JsonObject { ["material"] = "Timber C24", ["thickness"] = 0.2, ["core"] = true }) }))!["ids"]![0]!;
        // A permanent case sourced as dead load, with no loads of its own. Its reactions come from
        // own weight alone.
        await c.Call("analysis.addCase", new() { ["code"] = "G", ["actionType"] = "PERMANENT_G", ["actionSource"] = "DEAD_LOAD_G" });
        // Four walls 6 m long, 3 m high and 0.2 m thick: 14.4 m³·420 kg/m³·9.80665 m/s² / 1000 ≈
        // 59.31 kN. This is the figure the note quotes.
        double own = 4 * 6 * 3 * 0.2 * 420 * 9.80665 / 1e3;
        // Each option value is paired with the wall panels it should give. The options stay set
        // from one run to the next, so each pass sets them afresh.
        foreach (var (shells, walls) in new[] { ("both", 4), ("slabs", 0), ("walls", 4) })
        {
            await c.Call("analysis.options", new() { ["shells"] = shells });
            var r = (await c.Call("analysis.run"))!;
            Assert.Equal(walls, r["shells"]!["list"]!.AsArray().Count(x => (string?)x!["kind"] == "wall"));
            var g = r["cases"]!.AsArray().Single(x => (string?)x!["code"] == "G")!;
            // With walls meshed, their weight reaches the reactions. With slabs alone it is 0 and
            // reported in the notes instead.
            Assert.Equal(walls > 0 ? own : 0, (double)g["sumReactions"]![2]!, 6);
            if (walls == 0) Assert.Contains(r["notes"]!.AsArray(), n => ((string)n!).Contains("walls' own weight (59.31 kN)"));
            // A wall takes the slab's load only where the slab is meshed on it.
            else Assert.Equal(shells == "both", (double)(await c.Call("analysis.results", new() { ["case"] = "Q", ["shellId"] = wall.DeepClone() }))!["shells"]![0]!["extremes"]!["nx"]!["min"]! < -1);
        }
    }

    [Fact]
    public async Task TheOptionsRefuseAMeshOutOfRangeAndTablesImportInAnotherLanguage()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // The mesh size range is 0.05 to 5; 10 is refused.
        Assert.Contains("from 0.05 to 5", await c.Refused("analysis.options", new() { ["meshSize"] = 10 }));
        // The options call returns the values it now holds.
        Assert.Equal(1.0, (double)(await c.Call("analysis.options", new() { ["meshSize"] = 1, ["shells"] = "slabs" }))!["meshSize"]!);
        // Romanian headings; the value's unit in its heading, another in a cell.
        var cases = (await c.Call("table.import", new()
        {
            ["target"] = "analysis.cases",
            ["rows"] = new JsonArray(new JsonArray("Caz", "Denumire", "Tip", "Sursă"), new JsonArray("G", "Permanentă", "permanentă", "greutate proprie"), new JsonArray("Z", "Zăpadă", "variabilă", "zăpadă")),
        }))!;
        // Two data rows make two steps, whatever language the headings are in.
        Assert.Equal(2, cases["steps"]!.AsArray().Count);
        // The refusal names the row at fault, counting the heading as row 1.
        Assert.Contains("Row 2", await c.Refused("table.import", new()
        {
            ["target"] = "analysis.loads",
            ["rows"] = new JsonArray(new JsonArray("Tip", "Ipoteza", "Nivel", "x", "y", "Valoare [kN]", "Direcție"), new JsonArray("punct", "G", "Ground floor", "1", "2", "5", "stânga")),
        }));
        // "x (cm)" scales the column, so 250 cm is 2.5 m. A unit in a cell, "450 daN/m", overrides
        // the heading's kN: 450·0.01 = 4.5 kN/m.
        var loads = (await c.Call("table.import", new()
        {
            ["target"] = "analysis.loads",
            ["rows"] = new JsonArray(
                new JsonArray("Tip", "Ipoteza", "Nivel", "x (cm)", "y (cm)", "x1", "y1", "x2", "y2", "Valoare [kN]", "Direcție"),
                new JsonArray("punct", "Z", "Ground floor", "250", "300", "", "", "", "", "12", "jos"),
                new JsonArray("liniară", "U", "Ground floor", "", "", "0", "0", "6", "0", "450 daN/m", "")),
        }))!;
        var steps = loads["steps"]!.AsArray();
        // The second row's case is new: made first, then its load takes it by name.
        Assert.Equal(["analysis.addPointLoad", "analysis.addCase", "analysis.addLineLoad"], steps.Select(x => (string)x!["command"]!));
        // Point coordinates: 250 cm and 300 cm become (2.5, 3). "jos" reads as down.
        Assert.StartsWith("Point load 12 kN down at (2.5, 3)", (string)steps[0]!["label"]!);
        Assert.StartsWith("Line load 4.5 kN/m down", (string)steps[2]!["label"]!);
    }

    [Fact]
    public void BothFactorizersSolveAKnownSystemAndNameAZeroPivot()
    {
        // A = [[4,1,0],[1,3,1],[0,1,2]], x = (1, 2, 3), b = A·x.
        ISymmetricFactor[] kinds = [new Skyline([0, 0, 1]), new SparseCholesky(3, [[0, 1], [1, 2]], [0, 1, 2])];
        foreach (var f in kinds)
        {
            // Only the diagonal and upper entries are added; the lower half is taken as their
            // mirror.
            f.Add(0, 0, 4); f.Add(0, 1, 1); f.Add(1, 1, 3); f.Add(1, 2, 1); f.Add(2, 2, 2);
            // −1 means every pivot was nonzero. Otherwise Factor returns the equation where one
            // vanished, as in the singular case below.
            Assert.Equal(-1, f.Factor());
            double[] b = [6, 10, 8];
            // Solve overwrites b in place with x, so the same array is checked after.
            f.Solve(b);
            Assert.Equal([1, 2, 3], b.Select(x => Math.Round(x, 12)));
        }
        // [[1,1],[1,1]] is singular at its second equation; a hold there makes it solvable.
        ISymmetricFactor[] singular = [new Skyline([0, 0]), new SparseCholesky(2, [[0, 1]], [0, 1])];
        foreach (var f in singular)
        {
            // Eliminating the first row leaves 1 − 1·1 = 0 as the second pivot.
            f.Add(0, 0, 1); f.Add(0, 1, 1); f.Add(1, 1, 1);
            Assert.Equal(1, f.Factor());
            // Refactored with a hold of 1 where a pivot vanishes, the system becomes
            // [[1,1],[1,2]]. That is why (1, 1) solves b = (2, 3).
            Assert.Equal(-1, f.Factor(_ => 1));
            double[] b = [2, 3];
            f.Solve(b);
            Assert.Equal([1, 1], b.Select(x => Math.Round(x, 12)));
        }
    }

    static FrameProblem Beam(bool[] releaseJ, params SpanLoad[] loads)
    {
        var p = new FrameProblem();
        // Node a holds ux, uy, uz and rx but leaves both bending rotations free: a pin. Node b
        // holds only uy and uz: a roller along x.
        p.AddNode(new Vec3(0, 0, 0), "a", [true, true, true, true, false, false]);
        p.AddNode(new Vec3(6, 0, 0), "b", [false, true, true, false, false, false]);
        p.AddNode(new Vec3(6, 0, 0), "c", null);
        // E = 210e6 kN/m² and I33 = 1e-4 m⁴ give EI = 21 000 kN·m², the value the hand formulas
        // use.
        p.Elements.Add(new FrameElement { Id = "b1", I = 0, J = 1, Local2 = Vec3.UnitZ, E = 210e6, G = 80e6, A = 0.01, I22 = 5e-5, I33 = 1e-4, Jt = 1e-6, ReleaseJ = releaseJ });
        var c = new CaseLoads("q");
        // Every span load goes on the one element, index 0.
        foreach (var l in loads) c.Span.Add((0, l));
        p.Cases.Add(c);
        return p;
    }

    [Fact]
    public void ASimpleBeamGivesTheHandCalculationsMomentAndDeflectionWithEitherFactorizer()
    {
        // 10 kN/m over 6 m and 20 kN at midspan, EI = 21 000 kN·m²: M = wL²/8 + PL/4 = 75 kN·m,
        // δ = 5wL⁴/384EI + PL³/48EI.
        double ei = 210e6 * 1e-4, hand = 5 * 10 * Math.Pow(6, 4) / (384 * ei) + 20 * 216 / (48 * ei);
        foreach (var kind in new[] { FactorKind.Sparse, FactorKind.Skyline })
        {
            // new bool[6] releases nothing. The loads total 10·6 + 20 = 80 kN, the SumLoads
            // checked below.
            var p = Beam(new bool[6], SpanLoad.Uniform(0, 6, new Vec3(0, 0, -10)), SpanLoad.Point(3, new Vec3(0, 0, -20)));
            var s = FrameSolver.Solve(p, kind);
            Assert.True(s.Ok);
            var r = s.Cases[0];
            Assert.True(r.Balance < 1e-9);
            Assert.Equal(80, r.SumLoads.Length, 9);
            var e = p.Elements[0];
            // At x = 3: 10·36/8 + 20·6/4 = 45 + 30 = 75 kN·m.
            Assert.Equal(75, Stations.At(e, r.Elements[0], 3)[Section.IndexOf("M3")], 6);
            // 64 800/8 064 000 + 4320/1 008 000 ≈ 0.00804 + 0.00429 ≈ 0.01232 m. It is reported as
            // negative Y.
            Assert.Equal(-hand, Stations.Deflection(e, r.Elements[0], 3).Y, 9);
            var extremes = Stations.Extremes(e, r.Elements[0]);
            Assert.Equal(75, extremes[5].Max, 6);
            // The greatest moment falls where both loads peak, x = 3.
            Assert.Equal(3, extremes[5].XMax, 6);
            // The shear jumps by the point load at midspan.
            Assert.Equal([3.0], Stations.Breaks(e, r.Elements[0]));
        }
    }

    [Fact]
    public void AReleasedEndCarriesNoMomentAndAnUnheldOneIsAMechanism()
    {
        // Fixed at a, the end at b released about both bending axes over its roller: a propped
        // cantilever, wL²/8 at the fixed end, none at the pin.
        var p = Beam(new bool[6], SpanLoad.Uniform(0, 6, new Vec3(0, 0, -10)));
        // Node a now holds all six freedoms, a fixed end.
        p.Held[0] = [true, true, true, true, true, true];
        // The last two flags of ReleaseJ free both bending rotations at b.
        p.Elements[0] = new FrameElement { Id = "b1", I = 0, J = 1, Local2 = Vec3.UnitZ, E = 210e6, G = 80e6, A = 0.01, I22 = 5e-5, I33 = 1e-4, Jt = 1e-6, ReleaseJ = [false, false, false, false, true, true] };
        var s = FrameSolver.Solve(p);
        Assert.True(s.Ok);
        var r = s.Cases[0].Elements[0];
        // Hogging at the fixed end: −wL²/8 = −10·36/8 = −45 kN·m.
        Assert.Equal(-45, Stations.At(p.Elements[0], r, 0)[5], 6);
        Assert.Equal(0, Stations.At(p.Elements[0], r, 6)[5], 6);
        // Nothing holds the beam along its axis.
        var loose = Beam(new bool[6]);
        // ux is freed at a, and b never held it, so nothing stops the bar sliding along x.
        loose.Held[0] = [false, true, true, true, false, false];
        var m = FrameSolver.Solve(loose);
        Assert.False(m.Ok);
        // A failed solve carries the mechanism, and its freedom's name is ux.
        Assert.Equal("ux", FrameSolver.DofName(m.Mechanism!.Dof));
    }

    /// <summary>
    /// When no category is given, SNOW_S and WIND_W sources map to snow and wind; any other source
    /// leaves it null.
    /// </summary>
    static LoadCase Case(string id, string type, string? source = null, string? exclusive = null, string? roofCpe = null, string? category = null) =>
        new() { Id = id, Code = id, Name = id, ActionType = type, ActionSource = source, Exclusive = exclusive, RoofCpe = roofCpe,
            Category = category ?? source switch { "SNOW_S" => "snow", "WIND_W" => "wind", _ => null } };

    [Fact]
    public void CombinationsTakeEachVariableInTurnAndExclusiveAlternativesOneAtATime()
    {
        // E has no action, so it is only noted. W1 and W2 share the exclusive group "wind"; W2
        // alone has roofCpe "max".
        LoadCase g = Case("G", "PERMANENT_G"), q = Case("Q", "VARIABLE_Q", category: "A"), empty = Case("E", "VARIABLE_Q"),
            w1 = Case("W1", "VARIABLE_Q", "WIND_W", "wind"), w2 = Case("W2", "VARIABLE_Q", "WIND_W", "wind", roofCpe: "max");
        var report = new LoadsReport
        {
            Model = new AnalyticalModel(), Cases = [g, q, empty, w1, w2],
            Actions = [.. new[] { g, q, w1, w2 }.Select(c => new LoadAction("a" + c.Id, c.Id, "point", [Vec3.Zero], Vec3.UnitZ))],
        };
        // Combinations.Of returns the combinations and the notes on cases it skipped.
        var (list, notes) = Combinations.Of(report);
        Assert.Contains(notes, n => n.StartsWith("„E” holds nothing"));
        var uls = list.Where(c => c.Kind == "uls").ToDictionary(c => c.Key, c => c.Name);
        // Q leads with each wind direction in turn; the two never act together.
        Assert.Equal("1.35 G + 1.5 Q + 0.9 W1", uls["uls/Q+W1"]);
        Assert.Equal("1.35 G + 1.5 Q + 0.9 W2", uls["uls/Q+W2"]);
        // With wind leading, Q drops to 1.05, that is 1.5·0.7.
        Assert.Equal("1.35 G + 1.05 Q + 1.5 W1", uls["uls/W1"]);
        Assert.DoesNotContain(list, c => c.Factors.Any(f => f.Case == w1) && c.Factors.Any(f => f.Case == w2));
        // Only the wind that lifts takes G at its favourable 1.0.
        Assert.Equal("G + 1.5 W1", uls["uls/wind-uplift"]);
        // Frequent, W1 leading at 0.2; Q follows at 0.3.
        Assert.Equal("G + 0.3 Q + 0.2 W1", list.Single(c => c.Key == "slsf/W1").Name);
        // A companion at ψ2 = 0 acts in no frequent combination, so its alternatives make no second one.
        Assert.Equal("G + 0.5 Q", list.Single(c => c.Key == "slsf/Q").Name);
        // Quasi-permanent: G plus Q at 0.3; the winds at 0 leave no term.
        Assert.Equal("G + 0.3 Q", list.Single(c => c.Key == "slsq").Name);
    }

    [Fact]
    public void TableCellsReadTheirNumbersUnitsAndWords()
    {
        // A decimal comma is read as a point.
        Assert.Equal((1.2, "kN/m²"), TableUnits.Split("1,2 kN/m²"));
        Assert.Equal((-5, (string?)null), TableUnits.Split("-5"));
        // A unit with no number gives null.
        Assert.Null(TableUnits.Split("kN"));
        // 1 daN/m² = 10 N/m² = 0.01 kN/m².
        Assert.Equal(("areaLoad", 0.01), TableUnits.Find("daN/m2") is { } u ? (u.Group, u.Def.Factor) : default);
        Assert.Equal(0.01, TableUnits.Factor("length", "cm"));
        // A unit from another group, kN for a length, gives factor 1 rather than a failure.
        Assert.Equal(1, TableUnits.Factor("length", "kN"));
        // Norm lowercases, drops diacritics and drops the hyphen.
        Assert.Equal("flachenlast", TableImport.Norm("Flächen-Last"));
        // Points may be split by ";" or "|", coordinates by a space or a comma, and parentheses
        // are dropped. At scale 0.01, 600 becomes 6 and 50 becomes 0.5.
        Assert.Equal([new Vec2(0, 0), new Vec2(6, 0), new Vec2(6, 0.5)], AnalysisTables.Points("(0 0); 600 0|600,50", 0.01));
        // "6" has no y, and the call throws CommandException.
        Assert.Throws<CommandException>(() => AnalysisTables.Points("0 0; 6", 1));
    }
}
