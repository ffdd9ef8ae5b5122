using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Zensaren.Host;

/// Where Zensaren keeps itself: the first engine of a machine starts at <see cref="First"/> and climbs
/// while the port is taken. A named one keeps a port of its own instead.
public static class EnginePort
{
    public const int First = 14912;
    public const int Count = 100;

    /// The port the command line asks for: a number (0 asks the system), a blank or "auto" means
    /// the launcher chooses.
    public static int? Parse(string? arg)
    {
        // Surrounding spaces are ignored only for "auto"; int.TryParse with NumberStyles.Integer
        // also trims, so " 8080 " parses.
        if (string.IsNullOrWhiteSpace(arg) || arg.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is < 0 or > 65535)
            throw new ArgumentException($"--port: not a port: {arg} (a number, 0 or auto)");
        // Zero and "auto" both return null, so StartAsync scans from First rather than binding
        // port 0 directly.
        return port == 0 ? null : port;
    }

    /// Whether a port would be a fresh start. Windows says exactly; elsewhere a connect is
    /// asked too, so a port a listener holds counts as taken even where the bind went through.
    public static bool LooksFree(int port)
    {
        try
        {
            using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Windows gets an exclusive bind, which fails whenever anyone holds the port;
            // elsewhere ReuseAddress lets the bind pass over TIME_WAIT leftovers, so the connect
            // below decides.
            if (OperatingSystem.IsWindows()) listener.ExclusiveAddressUse = true;
            else listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
        }
        catch (SocketException) { return false; }
        if (OperatingSystem.IsWindows()) return true;
        try
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A connect that completes within 250 ms means a listener answers, so the port is
            // taken; a timeout or refusal counts as free.
            return !probe.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port)).Wait(TimeSpan.FromMilliseconds(250));
        }
        catch (AggregateException) { return true; }
        catch (SocketException) { return true; }
    }

    /// Whether a start died because the port was taken, not because the machine refused.
    public static bool InUse(Exception ex)
    {
        // Kestrel wraps the socket error, so the whole inner chain is searched; AccessDenied
        // counts as taken, as Windows reports it for excluded or reserved ports.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is SocketException { SocketErrorCode: SocketError.AccessDenied or SocketError.AddressAlreadyInUse })
                return true;
        // Only the outer exception's message is matched, for failures that surface as a plain
        // IOException.
        return ex is IOException && ex.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase);
    }

    /// The engine is started where the command line asks: either that port, or the first free one
    /// from <paramref name="first"/> on; a port the system gives, as a last resort, is reported so
    /// the launcher still knows where the engine is.
    public static async Task<Started> StartAsync(Func<int, WebApplication> build, int? exact, int first = First, int count = Count, TextWriter? log = null)
    {
        // An exact port gets no retry: if it is taken, the start exception reaches the caller.
        if (exact is { } exactPort)
        {
            var app = build(exactPort);
            await app.StartAsync();
            return new(app, BoundPort(app), false);
        }
        // With the defaults the scan covers 14912 to 15011; the 65535 bound stops a high first
        // from running past the last port.
        for (var port = first; port < first + count && port <= 65535; port++)
        {
            // A port can still be grabbed between this check and the start, so a start that fails
            // as in use is disposed and the scan goes on.
            if (!LooksFree(port)) continue;
            var app = build(port);
            try { await app.StartAsync(); return new(app, BoundPort(app), false); }
            catch (Exception ex) when (InUse(ex)) { await app.DisposeAsync(); }
        }
        (log ?? Console.Error).WriteLine($"[engine] Ports {first}–{first + count - 1} are all taken: listening on a port the system gives (see ZENSAREN_HOST_READY).");
        // Port 0 lets the system choose; FellBack is true only on this path.
        var any = build(0);
        await any.StartAsync();
        return new(any, BoundPort(any), true);
    }

    /// <summary>
    /// The bound port is read back from Urls because with 0 only the started server knows it.
    /// </summary>
    private static int BoundPort(WebApplication app) => new Uri(app.Urls.First()).Port;

    /// What <see cref="StartAsync"/> brought up, and whether the port it asked for was taken first.
    public sealed record Started(WebApplication App, int Port, bool FellBack);
}
