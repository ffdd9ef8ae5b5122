using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Tests.Engine;

namespace Zensaren.Tests;

/// Rooms and their finishes through the engine, then the rules their bodies and outlines rest on.
public class RoomFinishTests
{

    [Fact]
    public async Task TwoRoomsAreFinishedTheirDoorsRevealLinedAndScheduled()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var outer = (await c.Call("addWall", new() { ["points"] = Pts([0, 0], [10, 0], [10, 6], [0, 6]), ["closed"] = true, ["thickness"] = 0.3, ["height"] = 3 }))!["ids"]!;
        var inner = (await c.Call("addWall", new() { ["points"] = Pts([4, 0], [4, 6]), ["thickness"] = 0.1, ["height"] = 3 }))!["ids"]!;
        await c.Call("addDoor", new() { ["wallId"] = (string)inner[0]!, ["along"] = 3, ["width"] = 0.9, ["height"] = 2.1 });
        Assert.Contains("close no room", await c.Refused("addRoom", new() { ["x"] = 20, ["y"] = 3 }));
        Assert.Contains("close no room", await c.Refused("addRoom", new() { ["x"] = 4, ["y"] = 1 }));   // in the inner wall
        var west = await c.Call("addRoom", new() { ["x"] = 2, ["y"] = 3 });
        var east = (string)(await c.Call("addRoom", new() { ["x"] = 7, ["y"] = 3 }))!["id"]!;
        Assert.Equal(3.8 * 5.7, (double)west!["area"]!, 6);

        Assert.Contains("0 to 0.5 m", await c.Refused("createRoomFinishType", new() { ["spec"] = JsonNode.Parse("""{"name":"Thick","walls":[{"material":"Plaster","thickness":2}]}""") }));
        var plain = (string)(await c.Call("createRoomFinishType", new() { ["spec"] = JsonNode.Parse("""{"name":"Plain","walls":[{"material":"Plaster","thickness":0.02}],"floor":[{"material":"Oak","thickness":0.02}]}""") }))!["id"]!;
        var bath = await c.Call("roomFinishTypeFromLibrary", new() { ["name"] = "tiled bathroom" });
        Assert.True((bool)bath!["created"]!);
        Assert.False((bool)(await c.Call("roomFinishTypeFromLibrary", new() { ["name"] = "Tiled bathroom" }))!["created"]!);
        Assert.Equal(2, (await c.Call("applyRoomFinish", new() { ["typeId"] = plain, ["roomIds"] = new JsonArray((string)west["id"]!, east) }))!["rooms"]!.AsArray().Count);
        Assert.Contains("No room there", await c.Refused("applyRoomFinish", new() { ["typeId"] = plain, ["storeyId"] = "storey", ["x"] = 30, ["y"] = 3 }));
        // Each floor is hatched on the storey's plan over its own room.
        Assert.Equal([(0.15, 3.95), (4.05, 9.85)], (await Hatched(c, "plan:storey")).Order());

        // The schedule lists each room's layers; the east room's plaster runs round 5.8 × 5.7 up 3 m, less the door, plus its reveal.
        var doc = (string)(await c.Call("document.create", new() { ["template"] = new JsonObject { ["blocks"] = JsonNode.Parse("""[{"type":"table","source":"roomFinishes"}]""") } }))!["id"]!;
        async Task<JsonArray> Rows() => (await c.Call("document.preview", new() { ["id"] = doc }))!["blocks"]![0]!["rows"]!.AsArray();
        var rows = await Rows();
        Assert.Equal(4, rows.Count);
        var plaster = rows.Single(r => (string?)r![0] == "Room 2" && (string?)r[3] == "Plaster")!;
        Assert.Equal("69.00", (string?)plaster[5]);
        double net = double.Parse((string)plaster[6]!, System.Globalization.CultureInfo.InvariantCulture);
        // Net of the door's 0.9 × 2.1, the door's reveal lined: more than the gross less the door.
        Assert.InRange(net, 69 - 0.9 * 2.1 + 0.05, 69 - 0.9 * 2.1 + 0.5);

        // Laid again when the type changes; the tiles' layer lines the door's reveal up to the tiles' top.
        await c.Call("updateRoomFinishType", new() { ["id"] = plain, ["spec"] = JsonNode.Parse("""{"name":"Plain","walls":[{"material":"Plaster","thickness":0.02,"parts":[{"material":"Tiles","height":1.5,"thickness":0.01}]}]}""") });
        rows = await Rows();
        Assert.Equal(["Tiles", "Plaster", "Tiles", "Plaster"], rows.Select(r => (string?)r![3]));
        Assert.Equal("28.50", (string?)rows[0]![5]);
        await c.Call("removeRoomFinish", new() { ["roomId"] = east });
        Assert.DoesNotContain(await Rows(), r => (string?)r![0] == "Room 2");
        var finish = (string)(await c.Call("applyRoomFinish", new() { ["typeId"] = (string)bath["id"]!, ["roomId"] = east }))!["rooms"]![0]!;
        Assert.Equal(east, finish);
        // Its ceiling is hatched on a plan that looks up.
        var up = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" }))!["id"]!;
        await c.Call("view.setRange", new() { ["id"] = up, ["look"] = "up" });
        Assert.Equal([(4.05, 9.85)], await Hatched(c, up));
        // Moving the inner wall draws the room's finishes again for every client, over the narrower room.
        var tiles = await Finish(c, "walls");
        await c.Call("move", new() { ["ids"] = new JsonArray((string)inner[0]!), ["by"] = new JsonArray(1, 0) });
        Assert.Contains(c.Diffs[^1]["render"]!.AsArray(), r => (string?)r!["nodeId"] == tiles);
    }

    /// The hatches a view's marks draw, each by how far across it reaches.
    static async Task<List<(double, double)>> Hatched(Engine.Client c, string view) =>
        [.. (await c.Call("view.marks", new() { ["id"] = view }))!.AsArray().Select(m => m!["lines"]!.AsArray().Where(l => (string?)l!["layer"] == "HATCH")
            .SelectMany(l => new[] { (double)l!["a"]![0]!, (double)l["b"]![0]! }).ToList()).Where(xs => xs.Count > 0).Select(xs => (Math.Round(xs.Min(), 6), Math.Round(xs.Max(), 6)))];

    /// The finish of that part laid last, as the diffs brought it.
    static async Task<string> Finish(Engine.Client c, string part)
    {
        for (int i = 0; i < 100; i++, await Task.Delay(20))
            lock (c.Diffs)
                if (c.Diffs.SelectMany(d => d["nodes"]?.AsArray() ?? []).LastOrDefault(n => (string?)n!["class"] == RoomFinishes.Class && (string?)n["attrs"]!["part"] == part) is { } n)
                    return (string)n["id"]!;
        throw new Xunit.Sdk.XunitException("no finish of " + part);
    }

    static async Task<Dictionary<string, double>> Set(Engine.Client c, string id, string key) =>
        (await c.Call("quantities", new() { ["id"] = id }))!.AsArray().First(s => (string?)s!["key"] == key || (string?)s["name"] == key)!["quantities"]!
            .AsArray().ToDictionary(q => (string)q!["name"]!, q => (double)q!["value"]!);

    [Fact]
    public async Task FinishLayersAreCutByTheOpeningsAndLineTheirReveals()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var w = (await c.Call("addWall", new() { ["points"] = Pts([0, 0], [5, 0], [5, 5], [0, 5]), ["closed"] = true, ["thickness"] = 0.3, ["height"] = 3 }))!["ids"]!;
        await c.Call("addDoor", new() { ["wallId"] = (string)w[0]!, ["along"] = 2, ["width"] = 0.9, ["height"] = 2.1 });
        await c.Call("addWindow", new() { ["wallId"] = (string)w[1]!, ["along"] = 2.5, ["width"] = 1.2, ["height"] = 1, ["sill"] = 0.9 });
        var room = (string)(await c.Call("addRoom", new() { ["x"] = 2.5, ["y"] = 2.5 }))!["id"]!;
        var type = (string)(await c.Call("createRoomFinishType", new() { ["spec"] = JsonNode.Parse(
            """{"name":"F","thresholds":true,"floor":[{"material":"Oak","thickness":0.02}],"walls":[{"material":"Plaster","thickness":0.02,"parts":[{"material":"Tiles","height":1.5}]}],"slab":{"material":" Concrete","thickness":0.2},"floorHatch":{"mode":"own","pattern":"LINES45","scale":1,"angle":0}}""") }))!["id"]!;
        await c.Call("applyRoomFinish", new() { ["typeId"] = type, ["roomId"] = room });
        // The slab is laid under the room's floor for it; the hatch runs into the doorway to the wall's line.
        var slab = c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).Last(n => (string?)n!["class"] == "IfcSlab")!;
        Assert.Equal(room, (string?)slab["attrs"]!["finishOf"]);
        Assert.Equal("Concrete floor 200", (string?)slab["name"]);   // its material trimmed
        Assert.Equal(4.7 * 4.7 * 0.2, (await Set(c, (string)slab["id"]!, "Qto_SlabBaseQuantities"))["NetVolume"], 6);
        Assert.Equal(-0.02, (double)slab["attrs"]!["offset"]!, 9);   // its top under the floor's 20 mm
        Assert.Contains((await c.Call("view.marks", new() { ["id"] = "plan:storey" }))!.AsArray().SelectMany(m => m!["lines"]!.AsArray()), l => (double)l!["a"]![1]! < 0.1);
        // The floor runs into the doorway to the wall's line; the window's sill is too high for a threshold.
        Assert.Equal(4.7 * 4.7 + 0.9 * 0.15, (await Set(c, await Finish(c, "floor"), "floor:0:Oak"))["NetArea"], 6);
        var walls = await Finish(c, "walls");
        // Each band loses what the openings take of it and gains the reveals it lines: the tiles up to 1.5 m take
        // the door's lower part and the window's from its sill; the plaster above the rest.
        var tiles = await Set(c, walls, "walls:0:Tiles");
        var plaster = await Set(c, walls, "walls:0:Plaster");
        Assert.Equal(4 * 4.7 * 1.5, tiles["GrossArea"], 6);
        Assert.Equal(4 * 4.7 * 1.5 - 0.9 * 1.5 - 1.2 * 0.6, tiles["NetArea"] - tiles["RevealArea"], 6);
        Assert.Equal(4 * 4.7 * 1.5 - 0.9 * 0.6 - 1.2 * 0.4, plaster["NetArea"] - plaster["RevealArea"], 6);
        Assert.True(tiles["RevealArea"] > 0 && plaster["RevealArea"] > 0);
        Assert.Equal(4 * 4.7 * 3, (await Set(c, walls, "Qto_CoveringBaseQuantities"))["GrossArea"], 6);
        // The finishes go to IFC as coverings; the room's stamp writes its area.
        Assert.Contains("IFCCOVERING(", (string)(await c.Call("export.ifc", new()))!["text"]!);
        Assert.Contains((await c.Call("drafting.buildupPreview", new() { ["element"] = walls }))!["texts"]!.AsArray(), t => (string?)t!["text"] == "• Plaster: 20 mm");
        var view = (string)(await c.Call("view.create", new() { ["kind"] = "plan", ["storeyId"] = "storey" }))!["id"]!;
        var stamp = (string)(await c.Call("addTag", new() { ["viewId"] = view, ["element"] = room, ["kind"] = "room", ["at"] = new JsonArray(2.5, 2.5) }))!["id"]!;
        Assert.Contains((await c.Call("view.marks", new() { ["id"] = view }))!.AsArray().Single(m => (string?)m!["element"] == stamp)!["texts"]!.AsArray(), t => (string?)t!["text"] == "22.09");
        Assert.Equal(["Room 1", "22.09"], (await c.Call("drafting.tagPreview", new() { ["tagType"] = "room", ["element"] = room }))!["lines"]!.AsArray().Select(l => (string)l!));
        Assert.Contains((await c.Call("drafting.tagFields", new() { ["element"] = room }))!.AsArray(), f => (string?)f!["field"] == "Area" && (string?)f["value"] == "22.09");
        // The slab goes with the finish.
        await c.Call("removeRoomFinish", new() { ["roomId"] = room });
        Assert.Contains((string?)slab["id"], c.Diffs.SelectMany(d => d["removed"]!.AsArray()).Select(r => (string?)r));
    }

    [Fact]
    public void AnOutlineIsTheLeastFaceOfTheWallsRoundAPointWithItsIslandsAndInsetsStayInside()
    {
        // An L of faces with a free-standing square inside: the room is the L less the square.
        var ring = new List<Vec2> { new(0, 0), new(6, 0), new(6, 3), new(3, 3), new(3, 6), new(0, 6) };
        var offset = Polygon2.Offset(ring, [-0.5]);
        Assert.Equal(new Vec2(0.5, 0.5), offset[0]);
        Assert.Equal(new Vec2(2.5, 2.5), offset[3]);
        Assert.Equal(new Vec2(-1, -1), Polygon2.Offset(ring, [1])[0]);
        var o = new Rooms.Outline(ring, [new List<Vec2> { new(1, 1), new(2, 1), new(2, 2), new(1, 2) }]);
        Assert.Equal(27 - 1, o.GrossArea, 9);
        Assert.Equal(24 + 4, o.NetPerimeter, 9);
        Assert.False(o.Holds(new Vec2(1.5, 1.5)));
        Assert.False(o.Holds(new Vec2(5, 5)));
        Assert.True(o.Holds(new Vec2(5, 1)));
        // The walls' face: the deepest first part that has a material and a thickness.
        Assert.Equal(0.03, RoomFinishes.WallFace(new RoomFinishSpec("F", Walls: [new("Plaster", 0.02), new("Paint", 0, [new FinishPart("Tiles", 1.5, 0.01)])])), 9);
        Assert.Equal(0.02, RoomFinishes.WallFace(new RoomFinishSpec("F", Walls: [new("Plaster", 0.02), new("Paint", 0)])), 9);
    }

    [Fact]
    public void AFinishSpecIsReadCamelCaseAndRefusedOutOfBounds()
    {
        var spec = RoomFinishSpec.From(JsonNode.Parse("""{"name":"W","wallHeight":2.1,"thresholds":true,"walls":[{"material":"Tiles","thickness":0.01,"parts":[{"material":"Mosaic","height":1}]}]}"""));
        Assert.Equal(2.1, spec.WallHeight);
        Assert.True(spec.Thresholds);
        Assert.Equal(["Tiles", "Mosaic"], spec.Materials());
        Assert.Equal(1, (double)spec.ToJson()["walls"]![0]!["parts"]![0]!["height"]!);
        foreach (var bad in new[] { """{"name":"N"}""", """{"walls":[{"material":"A","thickness":0.1}]}""", """{"name":"N","wallHeight":0,"walls":[{"material":"A","thickness":0.1}]}""",
                     """{"name":"N","walls":[{"material":"A","thickness":0.1,"parts":[{"material":"B","height":0}]}]}""", """{"name":"N","walls":"plaster"}""", """{"name":"N","slab":{},"floor":[{"material":"A","thickness":0.1}]}""" })
            Assert.Throws<Zensaren.Platform.CommandException>(() => RoomFinishSpec.From(JsonNode.Parse(bad)));
    }
}
