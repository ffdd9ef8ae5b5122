using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Tests;

/// Parameter formulas through the engine, then the rules of the formulas they are written in.
public class FormulaTests
{
    [Fact]
    public async Task AFormulaParameterReadsItsElementsAttributesQuantitiesAndScopes()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // The path runs 10 then 5 at width 2, so it is 15 m long with 30 m² of GrossArea. That
        // makes Cost 30 × 12.5 = 375, Edge 15 × 2 + 0.5 = 30.5, and GrossArea / width 15.
        var id = (string)(await c.Call("addPath", new() { ["points"] = new JsonArray(new JsonArray(0, 0), new JsonArray(10, 0), new JsonArray(10, 5)), ["width"] = 2 }))!["id"]!;
        // The client's copy of the path and its storey relation, written as a workspace with formula parameters.
        var nodes = c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).ToList();
        // Cloned so the node can go into the workspace detached from the diff it came in.
        var path = (JsonObject)nodes.Last(n => (string?)n!["id"] == id)!.DeepClone();
        // Bad multiplies the name, which is a text, and gets an error row while the other rows
        // still evaluate.
        path["attrs"]!["params"] = new JsonArray(
            new JsonObject { ["name"] = "Cost", ["formula"] = "GrossArea * rate" },
            new JsonObject { ["name"] = "Label", ["kind"] = "text", ["formula"] = "{name}: {Area} m² on {storey}" },
            new JsonObject { ["name"] = "Edge", ["formula"] = "Length * 2 + storey.elevation" },
            new JsonObject { ["name"] = "Bad", ["formula"] = "name * 2" });
        var file = Path.Combine(engine.UserDir, "yard.json");
        File.WriteAllText(file, new JsonObject
        {
            ["format"] = "zensaren-workspace",
            ["entities"] = new JsonArray(
                new JsonObject { ["id"] = "project", ["class"] = "IfcProject", ["name"] = "Yard", ["attrs"] = new JsonObject { ["params"] = new JsonArray(new JsonObject { ["name"] = "rate", ["value"] = 12.5 }) } },
                new JsonObject { ["id"] = "storey", ["class"] = "IfcBuildingStorey", ["name"] = "Ground", ["attrs"] = new JsonObject { ["elevation"] = 0.5 } },
                path),
            ["relations"] = new JsonArray(nodes.Last(n => (string?)n!["kind"] == Spatial.Contains)!.DeepClone()),
        }.ToJsonString());
        await c.Call("project.open", new() { ["path"] = file });

        Assert.Contains("Which element", await c.Refused("params.evaluate"));
        var rows = (await c.Call("params.evaluate", new() { ["id"] = id }))!["params"]!.AsArray().ToDictionary(r => (string)r!["name"]!);
        Assert.Equal(375, (double)rows["Cost"]!["value"]!);
        Assert.Equal($"{path["name"]}: 30 m² on Ground", (string?)rows["Label"]!["value"]);
        Assert.Equal(30.5, (double)rows["Edge"]!["value"]!);
        Assert.Contains("is a text, not a number", (string?)rows["Bad"]!["error"]);

        Assert.Equal("15 m", (string?)(await c.Call("params.tryFormula", new() { ["id"] = id, ["formula"] = "round(GrossArea / width, 1) & \" m\"" }))!["value"]);
        Assert.Equal("A bracket is not closed.", (string?)(await c.Call("params.tryFormula", new() { ["id"] = id, ["formula"] = "GrossArea * (2" }))!["error"]);
        var fields = (await c.Call("params.fields", new() { ["id"] = id }))!.AsArray();
        Assert.Contains(fields, f => (string?)f!["field"] == "storey" && (string?)f["value"] == "Ground");
        // The fields read the quantities as the evaluation does, and list them.
        Assert.Contains(fields, f => (string?)f!["field"] == "Cost" && (string?)f["value"] == "375");
        Assert.Contains(fields, f => (string?)f!["field"] == "Label" && (string?)f["value"] == $"{path["name"]}: 30 m² on Ground");
        Assert.Contains(fields, f => (string?)f!["field"] == "Area" && (string?)f["value"] == "30");
        var scopes = (await c.Call("params.scopes", new() { ["id"] = id }))!;
        Assert.Equal("project", (string?)scopes["scopes"]!.AsArray().Single(s => (string?)s!["scope"] == "project")!["id"]);
        // A platform stands in its terrain, on the terrain's storey.
        await c.Call("addTerrain", new() { ["points"] = new JsonArray(new JsonArray(0, 0, 0), new JsonArray(30, 0, 1), new JsonArray(30, 30, 2)) });
        var pad = (string)(await c.Call("addPlatform", new() { ["points"] = new JsonArray(new JsonArray(5, 5), new JsonArray(10, 5), new JsonArray(10, 10)) }))!["id"]!;
        // The pad reports the terrain's storey, the one opened above.
        Assert.Equal("storey", (string?)(await c.Call("params.scopes", new() { ["id"] = pad }))!["scopes"]!.AsArray().Single(s => (string?)s!["scope"] == "storey")!["id"]);
        Assert.Contains("if", scopes["functions"]!.AsArray().Select(f => (string?)f));
    }

    /// <summary>
    /// width is a number, and mark and code are texts, with code one that reads as a number. Any
    /// other name has no value.
    /// </summary>
    static (XValue? Value, string? Error) Eval(string f) =>
        Expr.TryEvalValue(f, n => n switch { "width" => XValue.Of(2), "mark" => XValue.Read("W1"), "code" => XValue.Of("12"), _ => null });

    [Fact]
    public void AFormulaGivesANumberATextOrATruthOrSaysWhyNot()
    {
        Assert.Equal(7, Eval("1 + width * 3").Value!.Value.Number);
        Assert.Equal("W1-2", Eval("mark & \"-\" & width").Value!.Value.Text);
        Assert.True(Eval("width >= 2").Value!.Value.Truth);
        Assert.Equal("big", Eval("if(width > 1, \"big\", \"small\")").Value!.Value.AsText);
        // A text that reads as a number counts in sums and compares as a number, but stays a text.
        Assert.Equal(24, Eval("code * 2").Value!.Value.Number);
        Assert.True(Eval("code = 12.0").Value!.Value.Truth);
        // Of keeps "12" a text with no number, while Read parses it as one.
        Assert.True(XValue.Of("12") is { IsText: true, IsNumericText: true, Number: null });
        Assert.Equal(12, XValue.Read("12").Number);
        Assert.Equal("„W1” is a text, not a number.", Eval("mark * 2").Error);
        Assert.Equal("„depth” has no value.", Eval("depth + 1").Error);
        Assert.Equal("There is no function „sqr”.", Eval("sqr(4)").Error);
        Assert.Equal("A text is not closed with \".", Eval("\"open").Error);
        Assert.Equal("The formula has no finite value.", Eval("1 / 0").Error);
        // A measure's formula still reads numbers only.
        Assert.Equal(4, Expr.Eval("attr.depth * 2", n => 2));
        Assert.Throws<ExprException>(() => Expr.Eval("\"a\" & 1", n => 2));
    }

    [Fact]
    public void AFormulaIsCheckedOnEntry()
    {
        // Checking trims the formula.
        Assert.Equal("width * 2", ParamFormulas.Check("  width * 2 "));
        Assert.Equal("{a}{b} m", ParamFormulas.Check("{a}{b} m"));
        Assert.Contains("empty", Assert.Throws<CommandException>(() => ParamFormulas.Check(" ")).Message);
        // Doubled braces are refused, while adjacent placeholders are accepted.
        Assert.Contains("do not match", Assert.Throws<CommandException>(() => ParamFormulas.Check("{{a}}")).Message);
        Assert.Contains("not closed", Assert.Throws<CommandException>(() => ParamFormulas.Check("{a")).Message);
        // Function names inside placeholders are checked too.
        Assert.Contains("no function", Assert.Throws<CommandException>(() => ParamFormulas.Check("Area {sqr(a)}")).Message);
        Assert.Contains("bracket", Assert.Throws<CommandException>(() => ParamFormulas.Check("(a + 1")).Message);
    }
}
