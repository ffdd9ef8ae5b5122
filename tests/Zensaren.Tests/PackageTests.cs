/*
 * These tests drive a started engine through its client: Call returns a command's JSON result,
 * Refused returns the text of a refusal, and Diffs records each change message the client
 * received. WithTerrain builds the shared starting model, and Nodes folds recorded diffs into each
 * node's final JSON so two sessions can be compared. Saved archives are edited directly with
 * ZipFile to act as another tool or as damage, and the tests check whether the engine keeps,
 * refuses or migrates them. The last test checks the static path rules alone.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Zensaren.Package;

namespace Zensaren.Tests;

/// Saving and opening a project (.zensaren) through the engine, and the rules of the format.
public class PackageTests
{
    /// <summary>
    /// The caller owns both returned objects and disposes them with await using. The terrain has
    /// five points with heights from 10 to 14, and the platform square from 5 to 15 sits at
    /// elevation 12.
    /// </summary>
    static async Task<(Engine, Engine.Client)> WithTerrain()
    {
        var engine = await Engine.Start();
        var c = await engine.Connect();
        await c.Call("addTerrain", new() { ["points"] = Engine.Pts([0, 0, 10], [20, 0, 11], [20, 20, 13], [0, 20, 12], [10, 10, 14]), ["name"] = "Hill" });
        await c.Call("addPlatform", new() { ["points"] = Engine.Pts([5, 5], [15, 5], [15, 15], [5, 15]), ["elevation"] = 12 });
        return (engine, c);
    }

    /// <summary>
    /// Flattens the nodes array of every diff and keeps the last JSON string seen for each id, so
    /// later diffs override earlier ones. For example, a node sent first on add and then on change
    /// maps to its changed form. A diff without "nodes" throws.
    /// </summary>
    static Dictionary<string, string> Nodes(IEnumerable<JsonObject> diffs) =>
        diffs.SelectMany(d => d["nodes"]!.AsArray()).GroupBy(n => (string)n!["id"]!).ToDictionary(g => g.Key, g => g.Last()!.ToJsonString());

    [Fact]
    public async Task ASavedProjectOpensInAnotherEngineWithItsElementsAndRelations()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "site.zensaren");
        var (a, ca) = await WithTerrain();
        await using (a) await using (ca)
        {
            // A save echoes the path it wrote, and engine.hello then reports that path as the
            // session's project.
            Assert.Equal(file, (string?)(await ca.Call("project.save", new() { ["path"] = file }))!["path"]);
            Assert.Equal(file, (string?)(await ca.Call("engine.hello"))!["project"]);
        }
        // This runs after the first engine and client are disposed, so it compares every node the
        // first session ever sent.
        var made = Nodes(ca.Diffs);
        await using var b = await Engine.Start();
        await using var cb = await b.Connect();
        await cb.Call("project.open", new() { ["path"] = file });
        // Opening a project arrives as a single diff flagged reset, carrying the whole model.
        var reset = cb.Diffs.Last();
        Assert.True((bool)reset["reset"]!);
        var opened = Nodes([reset]);
        // Only ids from the first session are checked, each against identical JSON, so the opened
        // model may hold extra nodes.
        foreach (var (id, json) in made) Assert.Equal(json, opened[id]);
        Assert.Equal(file, (string?)(await cb.Call("engine.hello"))!["project"]);
    }

    [Fact]
    public async Task SavingOverAFileKeepsItsVersionsAndOtherToolsEntries()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "site.zensaren");
        var (a, c) = await WithTerrain();
        await using (a) await using (c)
        {
            await c.Call("project.save", new() { ["path"] = file });
            // Another tool adds its notes, and the file gets a version of what it holds now.
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Update))
            {
                string manifest;
                // The manifest is copied into the version record so version 1 describes exactly
                // the parts the file holds now.
                using (var r = new StreamReader(zip.GetEntry("manifest.json")!.Open())) manifest = r.ReadToEnd();
                using (var w = new StreamWriter(zip.CreateEntry("notes/review.txt").Open())) w.Write("looks fine");
                // The $$ raw string makes {{manifest}} the interpolation, so the single braces of
                // the JSON stay literal.
                using (var w = new StreamWriter(zip.CreateEntry("versions/index.json").Open()))
                    w.Write($$"""{"versions":[{"number":1,"name":"First","manifest":{{manifest}},"revisions":[]}]}""");
            }
            // The spot changes the model, so the next save writes new parts and the version's
            // parts stop being the file's current ones.
            await c.Call("addSpot", new() { ["x"] = 3, ["y"] = 3 });
            // With no path, the save goes to the session's current project file.
            Assert.Empty((await c.Call("project.save"))!["warnings"]!.AsArray());
        }
        using var saved = ZipFile.OpenRead(file);
        using (var r = new StreamReader(saved.GetEntry("notes/review.txt")!.Open())) Assert.Equal("looks fine", r.ReadToEnd());
        Assert.NotNull(saved.GetEntry("versions/index.json"));
        // The version's terrain part is no longer the file's own: it stays as a blob.
        Assert.Contains(saved.Entries, e => e.FullName.StartsWith("versions/blobs/"));
        var versions = PackageVersions.Of(file);
        Assert.Equal("First", versions.Versions!.Single().Name);
        // Every hash the versions refer to must be found among the stored blobs.
        Assert.Empty(versions.TryBlobs([.. versions.Hashes()]).Missing);
    }

    [Fact]
    public async Task AChangedFileAndAFileOfAnotherFormatAreRefusedAndTheSessionStays()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "site.zensaren");
        var (a, c) = await WithTerrain();
        await using (a) await using (c)
        {
            await c.Call("project.save", new() { ["path"] = file });
            await c.Call("addSpot", new() { ["x"] = 3, ["y"] = 3 });
            // A part changed behind the manifest's back.
            var changed = Path.Combine(dir, "changed.zensaren");
            File.Copy(file, changed);
            using (var zip = ZipFile.Open(changed, ZipArchiveMode.Update))
            {
                var part = zip.Entries.First(e => e.FullName.StartsWith("model/") && e.FullName.EndsWith(".arrow"));
                var bytes = new MemoryStream();
                using (var s = part.Open()) s.CopyTo(bytes);
                var data = bytes.ToArray();
                // Flipping the lowest bit of the last byte keeps the part's length and leaves the
                // manifest untouched.
                data[^1] ^= 1;
                string name = part.FullName;
                // The entry is replaced by deleting it and creating a new entry under the same
                // name.
                part.Delete();
                using var w = zip.CreateEntry(name).Open();
                w.Write(data);
            }
            Assert.Contains("damaged", await c.Refused("project.open", new() { ["path"] = changed }));
            var other = Path.Combine(dir, "other.zensaren");
            using (var zip = ZipFile.Open(other, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                w.Write("""{"format":"someone-elses","version":1,"app":"x","product":"x","modules":[],"parts":[],"classes":{}}""");
            // The archive and manifest are well formed, but the format field names another format.
            Assert.Contains("Not a Zensaren project", await c.Refused("project.open", new() { ["path"] = other }));
            File.WriteAllText(Path.Combine(dir, "plain.zensaren"), "hello");
            // A plain text file is not an archive at all; only the refusal is checked, not its
            // wording.
            await c.Refused("project.open", new() { ["path"] = Path.Combine(dir, "plain.zensaren") });
            // An empty path must be refused as a command error, not reported as an engine failure.
            Assert.DoesNotContain("engine failed", await c.Refused("project.save", new() { ["path"] = "" }));
            // The session is as it was: its file, and the spot added after the save.
            Assert.Equal(file, (string?)(await c.Call("engine.hello"))!["project"]);
            // The terrain is found by its class in the diffs, and running a slope analysis on it
            // shows the model is still live.
            var terrain = c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).Last(n => (string?)n!["class"] == "IfcGeographicElement")!["id"]!;
            Assert.NotNull(await c.Call("analysis", new() { ["id"] = (string)terrain!, ["kind"] = "slope" }));
        }
    }

    [Fact]
    public async Task ALegacyWorkspaceIsMigratedBesideItself()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var legacy = Path.Combine(dir, "old.json");
        File.WriteAllText(legacy, """
            {"format":"zensaren-workspace","entities":[{"id":"s1","class":"IfcBuildingStorey","name":"L0","attrs":{"elevation":0}},
             {"id":"w1","class":"ZensarenSiteFeature","name":"Edge","attrs":{"kind":"line"}},{"class":"NoId"}],
             "relations":[{"id":"r1","kind":"IfcRelContainedInSpatialStructure","relating":"s1","related":["w1"]},{"id":"r2","kind":"x","relating":"gone","related":["w1"]}]}
            """);
        await using var e = await Engine.Start();
        await using var c = await e.Connect();
        var opened = (await c.Call("project.open", new() { ["path"] = legacy }))!;
        // Migration writes a .zensaren project beside the legacy file, with the same base name.
        Assert.Equal(Path.Combine(dir, "old.zensaren"), (string?)opened["path"]);
        // For this input the test pins three notes and three nodes in the opening diff.
        Assert.Equal(3, opened["notes"]!.AsArray().Count);
        Assert.Equal(3, c.Diffs.Last()["nodes"]!.AsArray().Count);
        // A workspace whose own name ends as a project's is not written over by the next save.
        var named = Path.Combine(dir, "named.zensaren");
        // The legacy file now carries the project extension, so migrating it in place would
        // overwrite it.
        File.Move(legacy, named);
        string project = (string)(await c.Call("project.open", new() { ["path"] = named }))!["path"]!;
        Assert.Equal(dir, Path.GetDirectoryName(project));
        Assert.NotEqual(named, project);
        await c.Call("project.save");
        // After the save the renamed file is still recognised as legacy, so the save went to the
        // new path.
        Assert.True(LegacyPackage.Is(named));
        Assert.True(File.Exists(project));
    }

    [Fact]
    public void TextPathsAndCarriedEntriesFollowTheirRules()
    {
        // Only a file directly under scripts/ counts: nested folders, names starting with a dot
        // and other folders do not.
        Assert.True(ZensarenPackage.IsTextPath("scripts/walls.py"));
        Assert.False(ZensarenPackage.IsTextPath("scripts/sub/walls.py"));
        Assert.False(ZensarenPackage.IsTextPath("scripts/.state"));
        Assert.False(ZensarenPackage.IsTextPath("model/x.py"));
        // Only foreign entries with a clean relative path are kept; a differently cased model
        // folder, a doubled slash and a backslash are all rejected.
        Assert.True(PackageForeign.Keeps("notes/a.txt"));
        Assert.False(PackageForeign.Keeps("Model/a.arrow"));
        Assert.False(PackageForeign.Keeps("notes//a.txt"));
        Assert.False(PackageForeign.Keeps("notes\\a.txt"));
    }
}
