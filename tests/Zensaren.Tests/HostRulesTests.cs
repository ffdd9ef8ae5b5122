/*
 * Checks the rules the engine's start-up and guards depend on: parsing the port argument, moving
 * past a busy port, writing and classing web origins, and sealing share frames. Each test calls
 * the static helpers directly. Only the port test starts real web applications, which it builds on
 * loopback and disposes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Zensaren.Host;

namespace Zensaren.Tests;

/// The rules the engine's start and its guards rest on: the port, the origins, the share frames.
public class HostRulesTests
{
    [Fact]
    public void PortArgumentIsANumberOrAuto()
    {
        // Input is trimmed and matched without regard to case, so null or any spelling of auto
        // gives null. A number in range gives that port. A value over 65535, such as 70000, or a
        // non-number throws.
        Assert.Null(EnginePort.Parse(null));
        Assert.Null(EnginePort.Parse(" AUTO "));
        Assert.Equal(8080, EnginePort.Parse(" 8080 "));
        Assert.Throws<ArgumentException>(() => EnginePort.Parse("70000"));
        Assert.Throws<ArgumentException>(() => EnginePort.Parse("eighty"));
    }

    [Fact]
    public async Task APortInUseIsPassedOver()
    {
        // Binding port 0 lets the system choose a free port, and holding the listener keeps it
        // busy for the rest of the test.
        using var holder = new TcpListener(IPAddress.Loopback, 0);
        holder.Start();
        var taken = ((IPEndPoint)holder.LocalEndpoint).Port;
        Assert.False(EnginePort.LooksFree(taken));
        WebApplication Build(int port)
        {
            var b = WebApplication.CreateSlimBuilder();
            b.WebHost.UseUrls($"http://127.0.0.1:{port}");
            return b.Build();
        }
        // Given the busy port, StartAsync builds on another port and returns it, and the test must
        // dispose that application.
        var started = await EnginePort.StartAsync(Build, null, taken, 2, TextWriter.Null);
        try { Assert.NotEqual(taken, started.Port); }
        finally { await started.App.DisposeAsync(); }
        // Called with just the builder and the busy port, starting must fail.
        await Assert.ThrowsAnyAsync<Exception>(() => EnginePort.StartAsync(Build, taken));
    }

    [Fact]
    public void OriginsHaveOneSpellingAndAClass()
    {
        // Normalize returns null for a default port written out or for a path. NormalizeTyped also
        // trims, lowercases and drops a trailing slash.
        Assert.Equal("https://site.example:8443", WebOrigins.Normalize("https://site.example:8443"));
        Assert.Null(WebOrigins.Normalize("https://site.example:443"));
        Assert.Null(WebOrigins.Normalize("https://site.example/page"));
        Assert.Equal("https://site.example", WebOrigins.NormalizeTyped(" HTTPS://Site.Example/ "));
        // Own accepts the tauri scheme and plain http on loopback, but not https on loopback.
        // Pairable needs https and a host other than tauri.localhost.
        Assert.True(WebOrigins.Own("tauri://localhost"));
        Assert.True(WebOrigins.Own("http://127.0.0.1:5173"));
        Assert.False(WebOrigins.Own("https://127.0.0.1"));
        Assert.True(WebOrigins.Pairable("https://site.example"));
        Assert.False(WebOrigins.Pairable("http://site.example"));
        Assert.False(WebOrigins.Pairable("https://tauri.localhost"));
    }

    [Fact]
    public void ASealedShareFrameOpensOnceAndOnlyOnTheOtherSide()
    {
        byte[] secret = Encoding.UTF8.GetBytes("secret"), salt = new byte[16];
        // Both ends use the same secret, room and salt and differ only in role, so each opens only
        // what the other sealed.
        var host = ShareCrypto.Legacy(secret, "room", salt, host: true);
        var guest = ShareCrypto.Legacy(secret, "room", salt, host: false);
        var frame = host.Seal(7, Encoding.UTF8.GetBytes("hello"));
        // The frame is 34 bytes: 12 leading bytes, the kind byte, the 5 payload bytes, then 16
        // more.
        Assert.Equal(12 + 1 + 5 + 16, frame.Length);
        var opened = guest.Open(frame);
        Assert.Equal((byte)7, opened![0]);
        Assert.Equal("hello", Encoding.UTF8.GetString(opened, 1, 5));
        Assert.Null(guest.Open(frame));                 // replayed
        Assert.Null(host.Open(host.Seal(1, [1])));      // echoed back to its sender
        var changed = host.Seal(1, [1, 2, 3]);
        // Index 14 is inside the sealed bytes after the leading 12, so flipping one bit there must
        // make Open fail.
        changed[14] ^= 1;
        Assert.Null(guest.Open(changed));               // changed
        Assert.NotNull(guest.Open(host.Seal(1, [4])));  // a forged frame did not block the next one
        Assert.Null(ShareCrypto.Legacy(secret, "other", salt, false).Open(host.Seal(1, [1])));
    }
}
