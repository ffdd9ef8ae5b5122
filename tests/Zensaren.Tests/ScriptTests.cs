/*
 * Drives the engine's Python scripting end to end through connected clients. Each test starts a
 * fresh engine, sends script commands with Call or Refused, then reads the script.output events
 * the kernel streams back (start, out, err, note, done) in turn, each read taking the next such
 * event, so the order of the reads matters. The tests cover printing, raised errors, stopping an
 * endless run, a script's change reaching another client, a flood of output, the scripts folder,
 * watching scripts that run again on an edit, and an engine built without scripting.
 */
using System.Text.Json.Nodes;
using Zensaren.Host;

namespace Zensaren.Tests;

/// Python scripts run by the engine's kernel, as the window asks for them.
public class ScriptTests
{
    [Fact]
    public async Task AScriptPrintsRaisesAndIsStopped()
    {
        await using var engine = await Engine.Start();
        await using var window = await engine.Connect();
        // script.status must report ok before anything runs. Its message is passed as the
        // assertion's text, so a failing check shows why. The reported interpreter version must be
        // at least ScriptHost.Minimum.
        var status = (await window.Call("script.status"))!;
        Assert.True((bool)status["ok"]!, (string?)status["message"]);
        Assert.True(Version.Parse((string)status["version"]!) >= ScriptHost.Minimum);

        // Each print arrives as its own out event, newline included, between a start that carries
        // the run's name and a done that reports ok.
        await window.Call("script.run", new() { ["code"] = "print('one')\nprint('two')", ["name"] = "lines" });
        Assert.Equal("lines", (string?)window.Output("start")["name"]);
        Assert.Equal("one\n", (string?)window.Output("out")["text"]);
        Assert.Equal("two\n", (string?)window.Output("out")["text"]);
        Assert.True((bool)window.Output("done")["ok"]!);

        await window.Call("script.run", new() { ["code"] = "raise ValueError('no good')" });
        var said = new List<string>();
        JsonObject data;
        // Reads output events until done, keeping every err text. The check looks for the
        // ValueError line in any of them, and done then carries ok false.
        while ((string?)(data = (JsonObject)window.Event("script.output")["data"]!)["type"] != "done")
            if ((string?)data["type"] == "err") said.Add((string)data["text"]!);
        Assert.Contains(said, t => t.Contains("ValueError: no good"));
        Assert.False((bool)data["ok"]!);

        // The endless loop keeps the run alive, so a second run is refused until script.stop. Done
        // then reports interrupted, and engine.hello still answering shows the engine carries on.
        await window.Call("script.run", new() { ["code"] = "while True:\n    pass" });
        window.Output("start");
        Assert.Contains("stop it first", await window.Refused("script.run", new() { ["code"] = "print(1)" }));
        Assert.True((bool)(await window.Call("script.stop"))!["stopping"]!);
        Assert.True((bool)window.Output("done")["interrupted"]!);
        Assert.Equal(true, (bool?)(await window.Call("engine.hello"))!["ok"]);
    }

    [Fact]
    public async Task AScriptsChangeReachesEveryClient()
    {
        await using var engine = await Engine.Start();
        await using var window = await engine.Connect();
        await using var other = await engine.Connect();
        // The script calls engine commands through call(). The terrain's id is printed first and
        // then matched in the other client's diff. export.mesh's payload reaches the script as
        // bytes, so its first four bytes decode to text.
        await window.Call("script.run", new() { ["code"] = "r = call('addTerrain', points=[[0,0,1],[5,0,1],[0,5,2]], name='Scripted')\nprint(r['id'])\nprint(call('export.mesh')['payload'][:4].decode())" });
        var id = ((string)window.Output("out")["text"]!).Trim();
        Assert.Equal("glTF\n", (string?)window.Output("out")["text"]); // a file's bytes reach the script
        Assert.True((bool)window.Output("done")["ok"]!);
        var diff = other.Event("diff");
        Assert.Contains(diff["nodes"]!.AsArray(), n => (string?)n!["id"] == id && (string?)n["name"] == "Scripted");
    }

    [Fact]
    public async Task TheKernelKeepsItsConnectionWhileAScriptPrintsMoreThanItCouldHoldUnread()
    {
        await using var engine = await Engine.Start();
        // The answer file's path is JSON-encoded so it lands in the Python source as a quoted
        // literal, with any backslashes escaped.
        string answer = JsonValue.Create(Path.Combine(engine.UserDir, "answer.txt")).ToJsonString();
        // Asked with no window, which would fall behind such a flood itself: only the kernel's socket gets it.
        await engine.Hub.Handle(new JsonObject { ["id"] = 1, ["method"] = "script.run", ["params"] = new JsonObject
        {
            ["code"] = $"call('engine.hello')\nfor i in range(200000): print(i)\nopen({answer}, 'w').write(str(call('engine.hello')['ok']))",
        } }.ToJsonString());
        // Polls every 100 ms, for up to 60 s, until the hub has no running script. The file
        // holding True shows that the kernel's last call, made after 200000 prints, still got its
        // answer.
        for (int i = 0; i < 600 && engine.Hub.Scripts.RunningId is not null; i++) await Task.Delay(100);
        Assert.Equal("True", File.ReadAllText(JsonNode.Parse(answer)!.GetValue<string>()));
    }

    [Fact]
    public async Task ScriptsAreSavedListedLoadedAndDeletedInTheUserFolder()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await c.Call("script.save", new() { ["name"] = "walls.py", ["code"] = "print('walls')\n" });
        // Saved scripts land in the user folder's scripts directory, and script.files lists each
        // with the hash ScriptHost.HashOf gives its code.
        Assert.True(File.Exists(Path.Combine(engine.UserDir, "scripts", "walls.py")));
        var files = (await c.Call("script.files"))!["files"]!.AsArray();
        Assert.Equal(ScriptHost.HashOf("print('walls')\n"), (string?)files.Single()!["sha256"]);
        Assert.Equal("print('walls')\n", (string?)(await c.Call("script.load", new() { ["name"] = "walls.py" }))!["code"]);
        // A name with a parent step is refused, so nothing is written outside the scripts folder.
        Assert.Contains("not a script's name", await c.Refused("script.save", new() { ["name"] = "../escape.py", ["code"] = "" }));
        await c.Call("script.delete", new() { ["name"] = "walls.py" });
        Assert.Contains("no script", await c.Refused("script.load", new() { ["name"] = "walls.py" }));
    }

    [Fact]
    public async Task ATrustedWatchingScriptRunsAgainAndAnUntrustedOneSaysWhyNot()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var terrain = (string)(await c.Call("addTerrain", new() { ["points"] = Engine.Pts([0, 0, 1], [5, 0, 1], [0, 5, 2]) }))!["id"]!;
        const string code = "print('again')";
        // addScript returns the code's sha256, which script.trusted, script.trust and
        // script.untrust take. script.trust writes that hash into scripting-trust.json in the user
        // folder.
        var script = (await c.Call("addScript", new() { ["name"] = "follow.py", ["code"] = code, ["watch"] = new JsonObject { ["ids"] = new JsonArray(terrain) } }))!;
        var sha = (string)script["sha256"]!;
        Assert.False((bool)(await c.Call("script.trusted", new() { ["sha256"] = sha }))!["trusted"]!);
        await c.Call("script.trust", new() { ["sha256"] = sha });
        Assert.Contains(sha, File.ReadAllText(Path.Combine(engine.UserDir, "scripting-trust.json")));

        // A second trusted script watches the same terrain: both run again, one after the other.
        var also = (string)(await c.Call("addScript", new() { ["name"] = "also.py", ["code"] = "print('also')", ["watch"] = new JsonObject { ["ids"] = new JsonArray(terrain) } }))!["sha256"]!;
        await c.Call("script.trust", new() { ["sha256"] = also });

        await c.Call("updateTerrain", new() { ["id"] = terrain, ["depth"] = 3 });
        var seen = new List<string>();
        // One terrain edit runs both watching scripts. The loop counts two done events and
        // collects everything else. The list is sorted before comparing because output from the
        // two scripts may interleave.
        for (var done = 0; done < 2;)
        {
            var o = (JsonObject)c.Event("script.output")["data"]!;
            if ((string?)o["type"] == "done") done++; else seen.Add($"{o["type"]}:{o["name"] ?? o["text"]}");
        }
        Assert.Equal(["out:again\n", "out:also\n", "start:also regenerated", "start:follow regenerated"], seen.Order());

        await c.Call("script.untrust", new() { ["sha256"] = sha });
        // With follow.py's hash withdrawn, the next edit produces a note saying it is not trusted
        // rather than a run.
        await c.Call("updateTerrain", new() { ["id"] = terrain, ["depth"] = 4 });
        Assert.Contains("not trusted", (string?)c.Output("note")["text"]);
    }

    [Fact]
    public async Task AnEngineWithoutScriptingRefusesToRunOne()
    {
        // An engine started with only the civil module has no scripting: script.run is refused
        // with ScriptHost.NotInEdition, and status reports enabled false.
        await using var engine = await Engine.Start(modules: [new Zensaren.Civil.CivilModule()]);
        await using var c = await engine.Connect();
        Assert.Equal(ScriptHost.NotInEdition, await c.Refused("script.run", new() { ["code"] = "print(1)" }));
        Assert.False((bool)(await c.Call("script.status"))!["enabled"]!);
    }
}
