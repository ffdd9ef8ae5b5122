/*
 * Checks the engine's outbound requests against local Python servers that Stub starts on its own
 * port. Support reports and messages go to a feedback server whose address is put in
 * ZENSAREN_FEEDBACK_URL before Engine.Start. Extensions are fetched and licences checked over
 * HTTP. KaviLocale.NetworkRefused makes the report, messages and fetch commands refuse with
 * KaviLocale.Refused. It is reset in finally so it cannot leak into other tests.
 */
using System.Text.Json.Nodes;
using Zensaren.Host;
using Zensaren.Platform;

namespace Zensaren.Tests;

/// Support and extensions: what goes out to other machines, here to the stand-ins on this one.
public class ServiceTests
{
    [Fact]
    public async Task AReportReachesTheFeedbackServerAndItsMessagesComeBack()
    {
        using var feedback = new Stub("feedback_server.py");
        Environment.SetEnvironmentVariable("ZENSAREN_FEEDBACK_URL", $"http://127.0.0.1:{feedback.Port}/api/feedback");
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // Reports are numbered 1 and 2 in the order sent; text of nothing but spaces is refused as
        // empty.
        Assert.Equal(1, (int)(await c.Call("support.report", new() { ["text"] = "The terrain is upside down.", ["kind"] = "problem" }))!["number"]!);
        Assert.Equal(2, (int)(await c.Call("support.report", new() { ["text"] = "And again." }))!["number"]!);
        Assert.Contains("empty", await c.Refused("support.report", new() { ["text"] = "  " }));
        // Of the two reports asked about, 1 and 7, a message comes back only for report 1.
        var messages = (await c.Call("support.messages", new() { ["reports"] = new JsonArray(1, 7) }))!["messages"]!.AsArray();
        Assert.Equal(1, (int)messages.Single()!["report"]!);
        KaviLocale.NetworkRefused = true;
        try
        {
            Assert.Equal(KaviLocale.Refused, await c.Refused("support.report", new() { ["text"] = "offline" }));
            Assert.Equal(KaviLocale.Refused, await c.Refused("support.messages", new() { ["reports"] = new JsonArray(1) }));
            Assert.Equal(KaviLocale.Refused, await c.Refused("extensions.fetch", new() { ["url"] = "https://site.example/x" }));
        }
        finally { KaviLocale.NetworkRefused = false; }
    }

    [Fact]
    public async Task AnExtensionIsFetchedWithinItsCapAndItsLicenceIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Builds 3000 bytes from i times 7, wrapping past 255, so the base64 round trip through
        // the data field is compared byte for byte.
        byte[] ext = [.. Enumerable.Range(0, 3000).Select(i => (byte)(i * 7))];
        File.WriteAllBytes(Path.Combine(dir, "walls.zext"), ext);
        using var files = new Stub("extension_server.py", dir);
        using var licence = new Stub("licence_server.py");
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var got = (await c.Call("extensions.fetch", new() { ["url"] = $"http://127.0.0.1:{files.Port}/walls.zext" }))!;
        Assert.Equal(ext, Convert.FromBase64String((string)got["data"]!));
        Assert.Contains("answered 404", await c.Refused("extensions.fetch", new() { ["url"] = $"http://127.0.0.1:{files.Port}/none.zext" }));
        // A plain-http address off the loopback is refused with a message naming https, while the
        // loopback servers above are fetched over http.
        Assert.Contains("https", await c.Refused("extensions.fetch", new() { ["url"] = "http://extensions.example/walls.zext" }));
        // A local file past the cap is refused before it is read.
        var big = Path.Combine(dir, "big.zext");
        // SetLength makes the file one byte past ExtensionFetch.MaxBytes without writing any
        // content.
        using (var f = File.Create(big)) f.SetLength(ExtensionFetch.MaxBytes + 1);
        Assert.Contains("bigger than an extension", await c.Refused("extensions.fetch", new() { ["url"] = big }));
        // The licence call hands back the server's status and body instead of refusing, so a 403
        // reaches the caller as data.
        var refused = (await c.Call("extensions.licence", new() { ["url"] = $"http://127.0.0.1:{licence.Port}/check", ["body"] = new JsonObject { ["key"] = "ANY-KEY" } }))!;
        Assert.Equal(403, (int)refused["status"]!);
        Assert.Contains("not valid", (string?)refused["body"]);
        // A site may not reach either.
        await using var site = await engine.Connect("https://site.example");
        // A client connected with a site's origin is refused extensions.fetch as not connected.
        Assert.Contains("not connected", await site.Refused("extensions.fetch", new() { ["url"] = big }));
    }
}
