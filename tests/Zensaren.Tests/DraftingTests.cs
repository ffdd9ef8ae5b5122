using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Drafting.Cad;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Host;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests;

/// Drafting's jobs through the engine as the start joins it, then the rules they rest on.
public class DraftingTests
{
    /// A drafted circle, which no command of the build draws: the test's own way in.
    sealed class DraftCircle : IZensarenModule
    {
        public string Id => "test-draft";
        public string Name => "Test draft";
        public void Register(IModuleRegistry r) => r.Command("test.draftCircle", "Circle", (ctx, a) =>
        {
            var e = new Entity(ctx.NewId(), "IfcAnnotation", "Circle", new JsonObject
            {
                ["viewId"] = (string?)a["viewId"], ["shape"] = new Circle(new Vec2(20, 20), (double)a["r"]!).ToJson(),
            }, "DRAFT");
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });
    }

    static JsonArray P(double x, double y) => new(x, y);

    static async Task<(string Wall1, string Wall2, string View)> Site(Engine.Client c)
    {
        var w1 = (string)(await c.Call("addRetainingWall", new() { ["points"] = new JsonArray(P(0, 0), P(10, 0)) }))!["id"]!;
        var w2 = (string)(await c.Call("addRetainingWall", new() { ["points"] = new JsonArray(P(0, 5), P(0, 15)), ["height"] = 2 }))!["id"]!;
        var view = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" }))!["id"]!;
        return (w1, w2, view);
    }

    static async Task<JsonArray> Marks(Engine.Client c, string view) => (await c.Call("view.marks", new() { ["id"] = view }))!.AsArray();

    static JsonObject Mark(JsonArray marks, string id) => (JsonObject)marks.Single(m => (string?)m!["element"] == id)!;

    static IEnumerable<string> Texts(JsonObject mark) => mark["texts"]!.AsArray().Select(t => (string)t!["text"]!);

    [Fact]
    public async Task TagsArePlacedBesideTheirElementsFilledFromThemAndDrawnOnThePlan()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var (w1, w2, view) = await Site(c);
        Assert.Contains("right (0)", await c.Refused("addTag", new() { ["viewId"] = view, ["element"] = w1, ["field"] = "{name}", ["arrowSide"] = 7 }));
        // The kind's first field goes through AddMark: placed left of its wall, the leader on the wall.
        var t1 = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = w1, ["field"] = "{name}", ["arrowSide"] = 0 }))!["id"]!;
        var t2 = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = w2, ["field"] = "height", ["at"] = P(2, 10) }))!["id"]!;
        await c.Call("updateTag", new() { ["id"] = t2, ["field"] = "name", ["leaderShape"] = "elbow" });
        Assert.Contains("Which tag", await c.Refused("updateTag", new() { ["field"] = "name" }));
        Assert.Contains("Which element", await c.Refused("drafting.tagFields", new() { ["element"] = "nothing" }));
        var fields = (await c.Call("drafting.tagFields", new() { ["element"] = w2 }))!.AsArray();
        Assert.Equal("2", (string?)fields.Single(f => (string?)f!["field"] == "height")!["value"]);
        Assert.Equal("10", (string?)fields.Single(f => (string?)f!["field"] == "Length")!["value"]);   // its quantities too
        var preview = (await c.Call("drafting.tagPreview", new() { ["entry"] = new JsonObject { ["id"] = "t", ["name"] = "T", ["template"] = "{name}|{height}", ["shape"] = "box" }, ["element"] = w2 }))!;
        Assert.Equal(["Retaining wall 2", "2"], preview["lines"]!.AsArray().Select(l => (string)l!));
        var marks = await Marks(c, view);
        var m1 = Mark(marks, t1);
        Assert.Equal(["Retaining wall 1"], Texts(m1));
        Assert.Equal(3.0, (double)m1["data"]!["at"]![0]!, 6);
        Assert.Equal(5.0, (double)m1["data"]!["end"]![0]!, 6);
        var m2 = Mark(marks, t2);
        Assert.Equal(["Retaining wall 2"], Texts(m2));
        Assert.Equal("elbow", (string?)m2["data"]!["shape"]);
        // A quantity the fields offer is written by a tag's field as by a template.
        var t3 = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = w2, ["field"] = "Length" }))!["id"]!;
        Assert.Equal(["10"], Texts(Mark(await Marks(c, view), t3)));
    }

    [Fact]
    public async Task TextsAndDimensionsAreAddedDrawnAndARadiusDrivesItsCircle()
    {
        var modules = Program.Modules().Append(new DraftCircle()).ToArray();
        await using var engine = await Engine.Start(modules: modules);
        await using var c = await engine.Connect();
        // A text laid in the storey's built-in plan stays in the plan view that becomes the storey's own.
        Assert.Contains("What does the text say", await c.Refused("addText", new() { ["viewId"] = "plan:storey", ["at"] = P(1, 3) }));
        var text = (string)(await c.Call("addText", new() { ["viewId"] = "plan:storey", ["at"] = P(1, 3), ["text"] = "See detail 4", ["leader"] = new JsonArray(P(0, 0), P(0.5, 2)) }))!["id"]!;
        Assert.Contains((await c.Call("view.marks", new() { ["storeyId"] = "storey" }))!.AsArray(), m => (string?)m!["element"] == text);
        var (w1, _, view) = await Site(c);
        var linear = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["points"] = new JsonArray(P(0, 0), P(4, 0), P(10, 0)), ["refs"] = new JsonArray(w1, null, w1), ["at"] = P(0, -2) }))!["id"]!;
        await c.Call("standards.importFrom", new() { ["text"] = """{"format":"zensaren-standards","version":1,"drafting":{"dimStyles":[{"id":"col","dimLineColor":"#0000ff","dimLineType":"dashed","extColor":"#ff0000","extLineType":"dotted"}]}}""" });
        var styled = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["points"] = new JsonArray(P(0, 0), P(4, 0)), ["at"] = P(0, -2), ["dimStyle"] = "col", ["o.arrow"] = "dot", ["o.extSuppress"] = "first", ["o.extFixed"] = 5 }))!["id"]!;
        Assert.Contains("A radius needs", await c.Refused("addDimension", new() { ["viewId"] = view, ["dimKind"] = "radial", ["c"] = P(20, 20) }));
        var circle = (string)(await c.Call("test.draftCircle", new() { ["viewId"] = view, ["r"] = 3 }))!["id"]!;
        var radial = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["dimKind"] = "radial", ["shape"] = circle, ["at"] = P(24, 21), ["o.arrow"] = "none" }))!["id"]!;
        // A fractional precision counts no digits: the style's stands.
        var odd = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["points"] = new JsonArray(P(0, 0), P(4, 0)), ["at"] = P(0, -3), ["o.precision"] = 1.5 }))!["id"]!;
        Assert.Contains("Only a radius", await c.Refused("updateDimension", new() { ["id"] = linear, ["value"] = 2 }));
        await c.Call("updateDimension", new() { ["id"] = radial, ["value"] = 4.5 });
        var marks = await Marks(c, view);
        var t = Mark(marks, text);
        Assert.Equal(["See detail 4"], Texts(t));
        Assert.Single(t["fills"]!.AsArray());                                        // the leader's arrowhead
        Assert.Equal(["4000", "6000"], Texts(Mark(marks, linear)));
        Assert.Equal(["R4500"], Texts(Mark(marks, radial)));
        Assert.Equal(["4000"], Texts(Mark(marks, odd)));
        Assert.Single(Mark(marks, radial)["lines"]!.AsArray());                      // its line, with no arrowhead (o.arrow none)
        // The style's dots (12 sides each), no extension line at the first point, the second's 5 mm (1:100) from the line.
        var styledLines = Mark(marks, styled)["lines"]!.AsArray().Select(l => ((double)l!["a"]![0]!, (double)l["a"]![1]!)).ToList();
        Assert.Equal(26, styledLines.Count);
        Assert.Contains((4.0, -1.5), styledLines);
        // Its style's dimension line and extension line colours and types, as the other kinds draw them.
        Assert.Equal(["#0000ff", "#ff0000 dashed", "#0000ff dashed"], Mark(marks, styled)["lines"]!.AsArray().Select(l => (string)l!["color"]! + (l["dash"] is null ? "" : " dashed")).Distinct());
    }

    [Fact]
    public async Task ADimensionAcrossADoorShowsItsHeightAndABuildUpIsWrittenFromAWallTypesLayers()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var layers = new JsonArray(new JsonObject { ["material"] = "Brick", ["thickness"] = 0.24, ["core"] = true }, new JsonObject { ["material"] = "Insulation", ["thickness"] = 0.1 });
        var wall = (string)(await c.Call("addWall", new() { ["points"] = new JsonArray(P(0, 0), P(10, 0)), ["layers"] = layers }))!["ids"]![0]!;
        var door = (string)(await c.Call("addDoor", new() { ["wallId"] = wall, ["along"] = 3, ["width"] = 1, ["height"] = 2.1 }))!["id"]!;
        await c.Call("addWindow", new() { ["wallId"] = wall, ["along"] = 7, ["width"] = 1.2, ["height"] = 1.4, ["sill"] = 0.9 });
        var view = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" }))!["id"]!;
        var dim = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["at"] = P(0, -2), ["o.openingHeight"] = "hp",
            ["points"] = new JsonArray(P(0, 0), P(2.5, 0), P(3.5, 0), P(6.4, 0), P(7.6, 0), P(10, 0)) }))!["id"]!;
        var preview = (await c.Call("drafting.buildupPreview", new()))!;
        Assert.Equal("IfcWallType", (string?)preview["sample"]!["class"]);
        Assert.Equal(["EXTERIOR", "• Brick: 240 mm", "• Insulation: 100 mm", "INTERIOR"], preview["texts"]!.AsArray().Select(t => (string)t!["text"]!));
        Assert.Equal(2, preview["mids"]!.AsArray().Count);
        var tag = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = wall, ["kind"] = "buildup", ["at"] = P(5, 3) }))!["id"]!;
        // A new project's dimensions write an opening's height under its width.
        var plain = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["at"] = P(0, -4), ["points"] = new JsonArray(P(2.5, 0), P(3.5, 0), P(6.4, 0), P(7.6, 0)) }))!["id"]!;
        var marks = await Marks(c, view);
        Assert.Equal(["2500", "1000", "h=2100", "2900", "1200", "h=1400", "p=900", "2400"], Texts(Mark(marks, dim)));
        Assert.Equal(["1000", "2100", "2900", "1200", "1400"], Texts(Mark(marks, plain)));
        Assert.Contains("• Insulation: 100 mm", Texts(Mark(marks, tag)));
        // A door's tag in an elevation follows the door when its wall moves.
        var north = (string)(await c.Call("view.create", new() { ["kind"] = "elevation", ["direction"] = "north" }))!["id"]!;
        var doorTag = (string)(await c.Call("addTag", new() { ["viewId"] = north, ["element"] = door, ["field"] = "name" }))!["id"]!;
        await c.Call("move", new() { ["ids"] = new JsonArray(wall), ["by"] = P(2, 5) });
        Assert.Equal("[5,0]", Mark(await Marks(c, north), doorTag)["data"]!["end"]!.ToJsonString());
    }

    [Fact]
    public void TemplatesDropAnOptionalPartWhoseFieldIsEmptyAndBreakAtBars()
    {
        var e = new Entity("w", "IfcWall", "Wall A", new JsonObject { ["thickness"] = 0.24, ["FireRating"] = "EI 60" });
        var m = ModelData.Empty.Put(e);
        Assert.Equal(["Wall A: 0.24"], TagText.Lines("{name}[, λ = {lambda}]: {thickness}", m, e, null, "mm"));
        Assert.Equal(["Wall A, EI 60"], TagText.Lines("{name}[, {fire rating}]", m, e, null, "mm"));
        Assert.Equal(["Wall A", "0.24"], TagText.Lines("{name}|{thickness}", m, e, null, "cm"));
        // The tag's own template wins; a template that writes nothing still shows a "?".
        var tag = new Entity("t", "IfcAnnotation", "Tag", new JsonObject { ["template"] = "{nothing}" }, "TAG");
        Assert.Equal(["?"], Tags.LinesOf(m, tag, e, null, "mm"));
        Assert.Equal(["?"], Tags.LinesOf(m, tag, null, null, "mm"));
    }

    [Fact]
    public void AKindDimensionIsCheckedAsItIsMade()
    {
        // These kinds check their arguments alone, with no model to read.
        static JsonObject? Attrs(JsonObject a) => DimensionKinds.Attrs(null!, "plan:storey", a);
        Assert.Null(Attrs(new() { ["dimKind"] = "linear" }));
        Assert.Contains("not a kind", Assert.Throws<CommandException>(() => Attrs(new() { ["dimKind"] = "curly" })).Message);
        Assert.Contains("written as", Assert.Throws<CommandException>(() => Attrs(new() { ["dimKind"] = "slope", ["a"] = P(0, 0), ["b"] = P(1, 1), ["format"] = "grade" })).Message);
        Assert.Contains("0 to 4 decimals", Assert.Throws<CommandException>(() => Attrs(new() { ["dimKind"] = "level", ["a"] = P(0, 0), ["decimals"] = 7 })).Message);
        Assert.Equal("y", (string?)Attrs(new() { ["dimKind"] = "ordinate", ["a"] = P(1, 2), ["axis"] = "y" })!["axis"]);
        Assert.Equal("1:2", DimensionKinds.FormatSlope(0.5, "ratio"));
        Assert.Equal("∞", DimensionKinds.FormatSlope(double.PositiveInfinity, "auto"));
    }

    [Fact]
    public async Task TagsTextsAndDimensionsMoveAndCopyThroughTheEnginesMove()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var (w1, _, view) = await Site(c);
        var tag = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = w1, ["field"] = "name", ["arrowSide"] = 0 }))!["id"]!;
        var text = (string)(await c.Call("addText", new() { ["viewId"] = view, ["at"] = P(1, 3), ["text"] = "Note" }))!["id"]!;
        var dim = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["points"] = new JsonArray(P(0, 0), P(10, 0)), ["refs"] = new JsonArray(w1, w1), ["at"] = P(0, -2) }))!["id"]!;
        Assert.Contains("goes nowhere", await c.Refused("move", new() { ["ids"] = new JsonArray(tag) }));
        await c.Call("move", new() { ["ids"] = new JsonArray(tag, text, dim), ["by"] = P(1, 2) });
        var copies = (await c.Call("move", new() { ["ids"] = new JsonArray(tag, text, dim), ["by"] = P(0, -30), ["copy"] = true }))!["ids"]!.AsArray();
        var marks = await Marks(c, view);
        // The tag's end stays on its wall, which stays; the dimension's line slides across only.
        Assert.Equal("[4,2]", Mark(marks, tag)["data"]!["at"]!.ToJsonString());
        Assert.Equal("[5,0]", Mark(marks, tag)["data"]!["end"]!.ToJsonString());
        Assert.Equal("[2,5]", Mark(marks, text)["texts"]![0]!["at"]!.ToJsonString());
        Assert.Equal("[0,0]", Mark(marks, dim)["data"]!["at"]!.ToJsonString());
        Assert.Equal("[2,-25]", Mark(marks, (string)copies[1]!)["texts"]![0]!["at"]!.ToJsonString());
        Assert.Equal("[0,-30]", Mark(marks, (string)copies[2]!)["data"]!["at"]!.ToJsonString());
        Assert.Equal(["10000"], Texts(Mark(marks, (string)copies[2]!)));
        // Moved with one of the walls it holds on, a dimension's end on that wall follows it; the end on the other stays.
        var w3 = (string)(await c.Call("addWall", new() { ["points"] = new JsonArray(P(-1, 5), P(-1, 15)) }))!["ids"]![0]!;
        var held = (string)(await c.Call("addDimension", new() { ["viewId"] = view, ["points"] = new JsonArray(P(-1, 8), P(10, 0)), ["refs"] = new JsonArray(w3, w1), ["at"] = P(0, 20), ["dir"] = P(1, 0) }))!["id"]!;
        await c.Call("move", new() { ["ids"] = new JsonArray(w3, held), ["by"] = P(-2, 0) });
        Assert.Equal(["13000"], Texts(Mark(await Marks(c, view), held)));
    }

    [Fact]
    public void AnAnnotationIsCarriedRigidly()
    {
        var turn = Placement2D.Of(default, Math.PI / 2, default, false, 0);
        var mirror = Placement2D.Of(default, 0, default, true, Math.PI / 2);
        var m = ModelData.Empty;
        // A text's point turns with the move and its angle turns by as much, in degrees.
        var text = new Entity("t", "IfcAnnotation", "Text", new JsonObject { ["at"] = P(1, 0), ["angle"] = 10 }, "TEXT");
        var a = AnnotationPlacement.Carry(m, text, turn, new HashSet<string>());
        Assert.Equal(0, (double)a["at"]![0]!, 9);
        Assert.Equal(100, (double)a["angle"]!, 9);
        // A tag's end stays while its element stays, and goes along when the element does.
        var tag = new Entity("g", "IfcAnnotation", "Tag", new JsonObject { ["element"] = "w", ["at"] = P(1, 1), ["end"] = P(2, 2) }, "TAG");
        m = m.Put(new Entity("w", "IfcWall", "W", []));
        Assert.Equal("[2,2]", AnnotationPlacement.Carry(m, tag, turn, new HashSet<string>())["end"]!.ToJsonString());
        tag = tag.With(attrs: new JsonObject { ["element"] = "w", ["at"] = P(1, 1), ["end"] = P(2, 2), ["hold"] = P(2, 2) });
        var both = AnnotationPlacement.Carry(m, tag, turn, new HashSet<string> { "w" });
        Assert.Equal(-2, (double)both["end"]![0]!, 9);
        Assert.Equal(-2, (double)both["hold"]![0]!, 9);
        // A tag whose wall moved on its own turns about where it is drawn, and holds the wall where it is now.
        m = m.Put(new Entity("w", "IfcWall", "W", new JsonObject { ["start"] = P(0, 1), ["end"] = P(4, 1) }));
        tag = tag.With(attrs: new JsonObject { ["element"] = "w", ["at"] = P(2, -1), ["hold"] = P(2, 0) });
        var turned = AnnotationPlacement.Carry(m, tag, Placement2D.Of(default, Math.PI / 2, new Vec2(2, 1), false, 0), new HashSet<string>());
        Assert.Equal(3, Args.PointOf(turned["at"]).X, 9);
        Assert.Equal(1, Args.PointOf(turned["at"]).Y, 9);
        Assert.Equal("[2,1]", turned["hold"]!.ToJsonString());
        // In a south elevation that wall's shift north is seen edge-on: the moved tag does not take it.
        m = m.Put(new Entity("v", Views.Class, "South", new JsonObject { ["kind"] = "elevation", ["direction"] = "south" }));
        var seen = AnnotationPlacement.Carry(m, tag.With(attrs: new JsonObject { ["element"] = "w", ["viewId"] = "v", ["at"] = P(2, -1), ["hold"] = P(2, 0) }), Placement2D.Of(new Vec2(1, 0), 0, default, false, 0), new HashSet<string>());
        Assert.Equal("[3,-1]", seen["at"]!.ToJsonString());
        // A mirrored arc runs the other way round: its ends trade places.
        var arc = (Arc)AnnotationPlacement.Map(new Arc(new Vec2(0, 0), 1, 0, Math.PI / 2), mirror);
        Assert.Equal(Math.PI / 2, arc.Start, 9);
        Assert.Equal(Math.PI, arc.End, 9);
        Assert.Equal(Math.PI / 2, arc.Sweep, 9);
        // A direction mirrored about the upright axis turns over: a mirrored ellipse's major axis with it.
        Assert.Equal(-1, mirror.Dir(new Vec2(1, 0)).X, 9);
        // An angle's vertex goes with its sides.
        var angle = new Entity("d", "IfcAnnotation", "Dimension", new JsonObject { ["dimKind"] = "angular", ["c"] = P(1, 0), ["a"] = P(2, 0), ["b"] = P(1, 1), ["at"] = P(2, 1) }, "DIMENSION");
        var vertex = Args.PointOf(AnnotationPlacement.Carry(m, angle, turn, new HashSet<string>())["c"]);
        Assert.Equal(0, vertex.X, 9);
        Assert.Equal(1, vertex.Y, 9);
        // A symbol on a sheet canted a quarter turn turns as much as the move, and mirrors about the axis as the paper shows it.
        m = m.Put(new Entity("sh", "ZensarenSheet", "A-101", new JsonObject { ["paper"] = new JsonObject { ["rotation"] = 90 } }));
        var symbol = new Entity("y", "IfcAnnotation", "Symbol", new JsonObject { ["sheetId"] = "sh", ["at"] = P(1, 0), ["angle"] = 10 }, "SYMBOL");
        Assert.Equal(100, (double)AnnotationPlacement.Carry(m, symbol, turn, new HashSet<string>())["angle"]!, 9);
        Assert.Equal(350, (double)AnnotationPlacement.Carry(m, symbol, mirror, new HashSet<string>())["angle"]!, 9);
    }
}
