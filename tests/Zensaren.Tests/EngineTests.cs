/*
 * Tests the engine from outside: as separate dotnet processes that report their port on standard
 * output, and in process through Engine and its WebSocket Client. Each test starts and disposes
 * its own engine. The tests check the hello reply, module classes and catalogs, error handling,
 * presence shared between clients, site pairing that persists in the user directory, and the
 * origin, host and message-size checks.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Zensaren.Host;

namespace Zensaren.Tests;

/// The engine as a user reaches it: started, then asked over the WebSocket.
public class EngineTests
{
    static Process StartProcess(string userDir, string? home = null)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // When home is given, SkipLast(2) drops "--user-dir" and its value, so the process gets
        // only the assembly, --port and auto.
        foreach (var a in new[] { typeof(Program).Assembly.Location, "--port", "auto", "--user-dir", userDir }.SkipLast(home is null ? 0 : 2)) info.ArgumentList.Add(a);
        // Without --user-dir, in a home that has no application-data folder yet.
        if (home is not null) { info.Environment["HOME"] = home; info.Environment.Remove("XDG_CONFIG_HOME"); info.WorkingDirectory = userDir; }
        var p = Process.Start(info)!;
        // Standard error is read and discarded so that a full pipe cannot block the child.
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        return p;
    }

    static int ReadyPort(Process p)
    {
        // Blocks for at most 60 seconds waiting for the first line of standard output.
        var line = p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result;
        Assert.StartsWith("ZENSAREN_HOST_READY ", line);
        // For example, "ZENSAREN_HOST_READY 21050" splits into two parts, and the second gives
        // 21050.
        return int.Parse(line!.Split(' ')[1]);
    }

    [Fact]
    public void TheReadyLineCarriesThePortAndASecondEngineTakesTheNext()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var first = StartProcess(dir);
        var home = Directory.CreateTempSubdirectory().FullName;
        using var second = StartProcess(dir, home);
        try
        {
            // Both use --port auto. The second must land on a different port that is at most
            // EnginePort.Count away from the first.
            int a = ReadyPort(first), b = ReadyPort(second);
            Assert.NotEqual(a, b);
            Assert.InRange(Math.Abs(a - b), 1, EnginePort.Count);
            // Started without --user-dir, the second engine created .config/Zensaren under the
            // given HOME.
            Assert.True(Directory.Exists(Path.Combine(home, ".config", "Zensaren")));
        }
        finally { first.Kill(); second.Kill(); }
    }

    [Fact]
    public async Task HelloSaysWhatTheEngineIs()
    {
        await using var engine = await Engine.Start();
        await using var window = await engine.Connect();
        var hello = (await window.Call("engine.hello"))!;
        Assert.Equal("zensaren", (string?)hello["engine"]);
        // The engine runs in process, so the pid it reports is the test's own.
        Assert.Equal(engine.Port, (int)hello["port"]!);
        Assert.Equal(Environment.ProcessId, (int)hello["pid"]!);
        Assert.Contains("scripting", hello["modules"]!.AsArray().Select(m => (string?)m));
        Assert.NotNull(hello["productName"]);
        Assert.NotNull(hello["version"]);
    }

    [Fact]
    public async Task TheClassesAndCatalogsTheModulesRegisterReachAClient()
    {
        await using var engine = await Engine.Start();
        await using var window = await engine.Connect();
        // Single fails the test if there is no matching descriptor or more than one.
        var terrain = (await window.Call("classes"))!.AsArray().Single(d => (string?)d!["class"] == "IfcGeographicElement")!;
        Assert.Equal("civil", (string?)terrain["module"]);
        // The civil module's terrain class must carry an interval field whose minimum is 0.05.
        Assert.Contains(terrain["fields"]!.AsArray(), f => (string?)f!["key"] == "interval" && (double?)f["min"] == 0.05);
        Assert.Contains((await window.Call("catalog", new() { ["name"] = "plants" }))!.AsArray(), p => (string?)p!["name"] == "Oak");
        Assert.Contains("no catalog", await window.Refused("catalog", new() { ["name"] = "nothing" }));
    }

    [Fact]
    public async Task AnUnknownMethodAndAMessageThatIsNotJsonGetAnErrorAndTheEngineGoesOn()
    {
        await using var engine = await Engine.Start();
        await using var window = await engine.Connect();
        Assert.Contains("no method", await window.Refused("no.such"));
        // No reply is awaited for the malformed text. The hello after it shows that the same
        // connection is still served.
        await window.Send("{not json");
        Assert.Equal(true, (bool?)(await window.Call("engine.hello"))!["ok"]);
    }

    [Fact]
    public async Task PresenceFromTwoClientsReachesBoth()
    {
        await using var engine = await Engine.Start();
        await using var a = await engine.Connect();
        await using var b = await engine.Connect();
        // Ana sends a presence view and Ben sends only a name, so both forms must be accepted.
        await a.Call("presence.update", new JsonObject { ["name"] = "Ana", ["presence"] = new JsonObject { ["view"] = "plan" } });
        await b.Call("presence.update", new JsonObject { ["name"] = "Ben" });
        foreach (var c in new[] { a, b })
        {
            JsonObject e;
            // Earlier presence events may list only one participant, so the loop skips them until
            // one lists two.
            do e = c.Event("presence"); while (e["data"]!["participants"]!.AsArray().Count < 2);
            var names = e["data"]!["participants"]!.AsArray().Select(p => (string?)p!["name"]).ToList();
            // The names are sorted before comparing, because the event's order is not fixed.
            Assert.Equal(["Ana", "Ben"], names.Order());
        }
    }

    [Fact]
    public async Task ASitePairsWithTheWindowsAnswerAndIsRememberedAtTheNextStart()
    {
        const string origin = "https://site.example";
        string userDir;
        await using (var engine = await Engine.Start())
        {
            userDir = engine.UserDir;
            await using var window = await engine.Connect();
            await using var site = await engine.Connect(origin);
            // Before pairing, a site is refused presence.update but may still call engine.hello,
            // which shows paired as false.
            Assert.Contains("not connected", await site.Refused("presence.update"));
            Assert.False((bool)(await site.Call("engine.hello"))!["paired"]!);

            // The request is not awaited yet: its reply comes only after the window answers the
            // pair.ask event.
            var asking = site.Ask("pair.request", new JsonObject { ["name"] = "Planner", ["edit"] = true });
            var ask = window.Event("pair.ask")["data"]!;
            Assert.Equal(origin, (string?)ask["origin"]);
            await window.Call("pair.answer", new JsonObject { ["requestId"] = (string?)ask["requestId"], ["decision"] = "always", ["edit"] = true });
            Assert.True((bool)(await asking)["result"]!["granted"]!);
            Assert.True((bool)(await site.Call("engine.hello"))!["paired"]!);

            // Listing and revoking pairings are refused to the site, with a message that names the
            // window.
            Assert.Contains("window", await site.Refused("pair.list"));
            Assert.Contains("window", await site.Refused("pair.revoke", new JsonObject { ["origin"] = origin }));
            // pair.set returns the updated list of sites, in which the site's edit right is now
            // off.
            var listed = (await window.Call("pair.set", new JsonObject { ["origin"] = origin, ["edit"] = false }))!;
            Assert.False((bool)listed["sites"]![0]!["edit"]!);
            Assert.True(File.Exists(Path.Combine(userDir, ConnectedSites.FileName)));
        }
        // The same user directory again, so the pairing saved by the first engine is loaded.
        await using (var again = await Engine.Start(userDir))
        {
            await using var window = await again.Connect();
            Assert.Equal(origin, (string?)(await window.Call("pair.list"))!["sites"]![0]!["origin"]);
            await using var site = await again.Connect(origin);
            // Remembered: granted at once, with the right it was last set to.
            var granted = (await site.Call("pair.request"))!;
            // The edit right is false, as last set by pair.set, not true as first granted.
            Assert.False((bool)granted["edit"]!);
            var revoked = (await window.Call("pair.revoke", new JsonObject { ["origin"] = origin }))!;
            Assert.Equal(1, (int)revoked["dropped"]!);
            // Revoking closes the site's socket, so its reader ends. WaitAsync throws if that
            // takes longer than 10 seconds.
            await site.Reading.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task ARefusedOriginAndAForeignHostGetNoSocket()
    {
        await using var engine = await Engine.Start();
        // A foreign origin gets no socket: the handshake fails with a WebSocketException.
        await Assert.ThrowsAsync<WebSocketException>(() => engine.Connect("http://other.example"));
        Assert.False(EngineHub.AllowedHost("evil.example", engine.Port, engine.Port));
        Assert.False(EngineHub.AllowedHost("127.0.0.1", engine.Port + 1, engine.Port));
        Assert.Equal(EngineHub.OriginKind.Own, EngineHub.Classify(null, out _));
        Assert.Equal(EngineHub.OriginKind.Site, EngineHub.Classify("https://site.example", out var site));
        Assert.Equal("https://site.example", site);
        // A bare scheme-and-host origin is accepted and given back, while one that has a path is
        // refused.
        Assert.Equal(EngineHub.OriginKind.Refused, EngineHub.Classify("https://site.example/page", out _));
    }

    [Fact]
    public async Task AnUnpairedSiteThatSendsTooMuchIsClosed()
    {
        await using var engine = await Engine.Start();
        await using var site = await engine.Connect("https://site.example");
        // One character over MaxUnpairedMessage. The text is all spaces, which take one byte each
        // in UTF-8, so it is also one byte over.
        await site.Send(new string(' ', (int)EngineHub.MaxUnpairedMessage + 1));
        await site.Reading.WaitAsync(TimeSpan.FromSeconds(10));
        await using var window = await engine.Connect();
        // After that site's socket is closed, a new window is still served.
        Assert.Equal(true, (bool?)(await window.Call("engine.hello"))!["ok"]);
    }
}
