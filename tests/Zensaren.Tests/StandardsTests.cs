/*
 * Exercises the standards commands end to end through a started engine and a connected client,
 * then calls LibraryMerge and LibraryFile directly. The line-type test sets, renames and removes a
 * project's own line type and reads the list back through Own. The .lin test reads, imports and
 * exports text and checks that a round trip matches. The pack test exports from one engine, then
 * reads and imports into a second, fresh engine with a choice for each conflicting entry. Each
 * engine test starts its own engine, so no project state carries from one test to the next.
 */
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Tests;

/// The drafting standards library through the engine: line types, .lin files and standards files,
/// then the merge and file rules they rest on.
public class StandardsTests
{
    /// <summary>
    /// Builds a JSON array of numbers for a dash pattern, casting each double to JsonNode so the
    /// collection expression holds nodes; Nums(6, 2) gives [6, 2].
    /// </summary>
    static JsonArray Nums(params double[] d) => new([.. d.Select(x => (JsonNode)x)]);

    /// <summary>
    /// Takes the "own" array from the standards.lineTypes reply, which lists only the project's own
    /// line types.
    /// </summary>
    static async Task<JsonArray> Own(Engine.Client c) => (await c.Call("standards.lineTypes"))!["own"]!.AsArray();

    [Fact]
    public async Task ALineTypeIsMadeRenamedAndRemoved()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // A single dash is refused: the message asks for two to 24 values, and one value falls
        // below that range.
        Assert.Contains("two to 24", await c.Refused("standards.setLineType", new() { ["name"] = "Fence", ["dashes"] = Nums(5) }));
        // Dashed is refused even with a valid two-value pattern, because the name is taken by a
        // line type Zensaren provides.
        Assert.Contains("Zensaren's own", await c.Refused("standards.setLineType", new() { ["name"] = "Dashed", ["dashes"] = Nums(5, 2) }));
        // Four values, within the two-to-24 range, with a description; Fence becomes the project's
        // first own type.
        await c.Call("standards.setLineType", new() { ["name"] = "Fence", ["dashes"] = Nums(6, 2, 1, 2), ["description"] = "Site fence" });
        // A rename keeps the dashes and the description.
        Assert.Equal("Boundary", (string?)(await c.Call("standards.setLineType", new() { ["name"] = "Fence", ["newName"] = "Boundary" }))!["name"]);
        // Single holds only because the rename replaced Fence rather than adding Boundary beside
        // it.
        var own = (await Own(c)).Single()!;
        // One tuple checks the name, the description and the dash count at once: four, from the
        // pattern 6, 2, 1, 2.
        Assert.Equal(("Boundary", "Site fence", 4), ((string?)own["name"], (string?)own["description"], own["dashes"]!.AsArray().Count));
        // After the rename the old name no longer resolves, so removing Fence is refused.
        Assert.Contains("no such line type", await c.Refused("standards.removeLineType", new() { ["name"] = "Fence" }));
        await c.Call("standards.removeLineType", new() { ["name"] = "Boundary" });
        Assert.Empty(await Own(c));
    }

    [Fact]
    public async Task ALinFileInInchesComesInAsMillimetresAndGoesOutTheSame()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // Two line types in .lin form: a header starting with * that gives the name and an
        // optional description, then an A line of dash lengths; BORDER has four lengths, RAIL has
        // two and no description.
        const string lin = "*BORDER,Border\nA,.5,-.25,0,-.25\n*RAIL\nA,.2,-.1\n";
        var read = (await c.Call("standards.readLin", new() { ["text"] = lin, ["units"] = "in" }))!["lineTypes"]!.AsArray();
        // Inch values are multiplied by 25.4: .5 gives 12.7 and -.25 gives 6.35, so the sign is
        // dropped, and the 0 reads as 0.1.
        Assert.Equal([12.7, 6.35, 0.1, 6.35], read[0]!["dashes"]!.AsArray().Select(d => (double)d!));
        // Without units the file reads as millimetres.
        Assert.Equal([0.2, 0.1], (await c.Call("standards.readLin", new() { ["text"] = lin }))!["lineTypes"]![1]!["dashes"]!.AsArray().Select(d => (double)d!));
        // A header with no A line gives nothing to import, and that is refused.
        Assert.Contains("no line types", await c.Refused("standards.importLin", new() { ["text"] = "*ONLY\n", ["units"] = "in" }));
        // The unit is also taken as "inches"; both types from the text are added.
        Assert.Equal(2, (int)(await c.Call("standards.importLin", new() { ["text"] = lin, ["units"] = "inches" }))!["added"]!);
        // Export writes the project's types back as .lin text; read again without units as
        // millimetres, every entry reports same, so the imported lengths come back unchanged.
        var text = (string)(await c.Call("standards.exportLin"))!["text"]!;
        var back = (await c.Call("standards.readLin", new() { ["text"] = text }))!["lineTypes"]!.AsArray();
        Assert.Equal(2, back.Count);
        Assert.All(back, l => Assert.True((bool)l!["same"]!));
        // The file's BORDER stands as "BORDER (file)": read again, it is the one the project has.
        Assert.True((bool)(await c.Call("standards.readLin", new() { ["text"] = lin, ["units"] = "in" }))!["lineTypes"]![0]!["same"]!);
    }

    [Fact]
    public async Task AStandardsFileComesIntoAnotherProjectAsChosen()
    {
        string pack;
        await using (var engine = await Engine.Start())
        {
            await using var a = await engine.Connect();
            foreach (var (name, dashes) in new[] { ("Fence", Nums(6, 2)), ("Rail", Nums(4, 1)), ("Gas", Nums(8, 2)) })
                await a.Call("standards.setLineType", new() { ["name"] = name, ["dashes"] = dashes });
            // Export packs the first engine's own line types into a standards file whose source
            // name is Office.
            var file = (await a.Call("standards.export", new() { ["name"] = "Office" }))!;
            // The text is kept in a local declared outside the block, so it outlives the first
            // engine, which is disposed before the second starts.
            pack = (string)file["text"]!;
        }
        await using var engine2 = await Engine.Start();
        await using var b = await engine2.Connect();
        // The second project already has Fence and Rail with other dashes, so both conflict with
        // the file, while Gas is new to it.
        await b.Call("standards.setLineType", new() { ["name"] = "Fence", ["dashes"] = Nums(3, 3) });
        await b.Call("standards.setLineType", new() { ["name"] = "Rail", ["dashes"] = Nums(1, 1) });
        // A JSON file that names another format is refused before any entry is read.
        Assert.Contains("not a zensaren-standards file", await b.Refused("standards.readPack", new() { ["text"] = "{\"format\":\"other\"}" }));
        // readPack only reports and changes nothing: for each line type, keyed by id, it tells
        // whether the project has one and whether that one matches.
        var entries = (await b.Call("standards.readPack", new() { ["text"] = pack }))!["entries"]!.AsArray()
            .Where(e => (string?)e!["kind"] == "lineType").ToDictionary(e => (string)e!["id"]!, e => ((bool)e!["exists"]!, (bool)e["same"]!));
        Assert.Equal((true, false), entries["Fence"]);
        Assert.Equal((false, false), entries["Gas"]);
        // Choices are keyed as kind:id. Gas has none and is absent from the project, so it is
        // added; Fence is skipped and Rail replaced, which gives one of each in the counts.
        var done = (await b.Call("standards.importFrom", new()
        {
            ["text"] = pack, ["choices"] = new JsonObject { ["lineType:Fence"] = "skip", ["lineType:Rail"] = "replace" },
        }))!;
        Assert.Equal((1, 1, 1), ((int)done["added"]!, (int)done["updated"]!, (int)done["skipped"]!));
        // Fence keeps the project's 3, 3, Rail takes the file's 4, 1, and Gas arrives as 8, 2.
        var own = (await Own(b)).ToDictionary(l => (string)l!["name"]!, l => l!["dashes"]!.AsArray().Select(d => (double)d!).ToArray());
        Assert.Equal([3.0, 3], own["Fence"]);
        Assert.Equal([4.0, 1], own["Rail"]);
        Assert.Equal([8.0, 2], own["Gas"]);
    }

    [Fact]
    public void AConflictGoesAsChosenAndNeverReplacesUnasked()
    {
        // Builds a row for the same entry with only its match changing; its first value is the key
        // the choices are looked up by.
        LibraryMerge.Row Row(LibraryMerge.Match m) => new("lineType:Fence", "lineType", "Fence", m);
        var chosen = new JsonObject { ["lineType:Fence"] = "both" };
        // An entry absent from the project is added, whatever the choice given for all entries.
        Assert.Equal("add", LibraryMerge.Decide(Row(LibraryMerge.Match.Absent), chosen, "skip"));
        // A matching entry is reported as same, even when all entries are to be replaced.
        Assert.Equal("same", LibraryMerge.Decide(Row(LibraryMerge.Match.Same), chosen, "replace"));
        // The entry's own choice wins over the one for all; with neither, the project's entry stays.
        Assert.Equal("both", LibraryMerge.Decide(Row(LibraryMerge.Match.Conflicting), chosen, "replace"));
        Assert.Equal("replace", LibraryMerge.Decide(Row(LibraryMerge.Match.Conflicting), null, "replace"));
        Assert.Equal("skip", LibraryMerge.Decide(Row(LibraryMerge.Match.Conflicting), null, null));
        // A choice word outside the known ones is refused rather than read as skip.
        Assert.Throws<CommandException>(() => LibraryMerge.Decide(Row(LibraryMerge.Match.Conflicting), new() { ["lineType:Fence"] = "keep" }, null));
    }

    [Fact]
    public void ALibraryFileIsReadOnlyInItsOwnFormatAndVersion()
    {
        // The spec holds the format name that a file must declare.
        var spec = LibraryFile.Of("zensaren-symbols");
        // Write wraps the content with its format and version and the source name it is given.
        var written = LibraryFile.Write(spec, new JsonObject { ["symbols"] = new JsonArray() }, "Office");
        Assert.Equal("Office", (string?)LibraryFile.Read(written.ToJsonString(), spec).Root["source"]);
        // Text that is not JSON at all is refused with a message that names JSON.
        Assert.Contains("JSON", Assert.Throws<CommandException>(() => LibraryFile.Read("*FENCE", spec)).Message);
        // A file with the right format but version 2 is refused with a message that names the
        // version.
        Assert.Contains("version", Assert.Throws<CommandException>(() => LibraryFile.Read("{\"format\":\"zensaren-symbols\",\"version\":2}", spec)).Message);
    }
}
