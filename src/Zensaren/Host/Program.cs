using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Zensaren.Platform;

namespace Zensaren.Host;

/// <summary>
/// The engine's start: <c>Zensaren [--port N|0|auto] [--user-dir DIR] [--modules-dir DIR]</c>.
/// It creates the one session with every module of this build, listens on loopback only, serves
/// the WebSocket at <c>/</c>, and prints <c>ZENSAREN_HOST_READY &lt;port&gt;</c> once it listens.
/// </summary>
public static class Program
{
    /// <summary>The modules this build holds, each created and registered at the start.</summary>
    public static IZensarenModule[] Modules() =>
    [
        new PlatformModule(),
        new Zensaren.Civil.CivilModule(),
        new Zensaren.Architecture.ArchitectureModule(),
        new Zensaren.Studio.StudioModule(),
        new Zensaren.Structure.StructureModule(),
        new Zensaren.Analysis.AnalysisModule(),
        new Zensaren.Cost.CostModule(),
        new Zensaren.Drafting.DraftingModule(),
        new Zensaren.Rebar.RebarModule(),
        new Zensaren.Mep.MepModule(),
        new ScriptingModule(),
    ];

    /// <summary>This build: what the hello reply and the scripting gate read.</summary>
    public static Product Product(IEnumerable<IZensarenModule> modules) =>
        new("zensaren", "Zensaren", [.. modules.Select(m => m.Id)]);

    public static async Task<int> Main(string[] args)
    {
        string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        int? port;
        try { port = EnginePort.Parse(Arg("--port")); }
        catch (ArgumentException e) { Console.Error.WriteLine("[engine] " + e.Message); return 2; }
        string userDir = Arg("--user-dir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Zensaren");
        Directory.CreateDirectory(userDir);

        ExitGuard.Arm();
        ExitGuard.Watch();

        IZensarenModule[] modules = Modules();
        var session = new Session(Product(modules), modules);
        var hub = new EngineHub(session, PackageFiles.Create(), null, userDir) { ModulesDir = Arg("--modules-dir") };
        if (ScriptHost.FindPackage(hub.ModulesDir) is { } package) hub.Scripts.PackageDir = package;

        EnginePort.Started started;
        try { started = await EnginePort.StartAsync(p => Build(hub, p), port); }
        catch (Exception e) when (EnginePort.InUse(e)) { Console.Error.WriteLine($"[engine] Port {port} is taken: start with another --port, or auto."); return 1; }
        hub.Port = started.Port;
        hub.Scripts.Port = started.Port;
        Console.Out.WriteLine($"ZENSAREN_HOST_READY {started.Port}");
        Console.Out.Flush();
        Console.Error.WriteLine($"[engine] Listening on 127.0.0.1:{started.Port}, user folder {userDir}.");

        // The kernel ends first: the app's shutdown would otherwise wait for its open socket.
        started.App.Lifetime.ApplicationStopping.Register(hub.Scripts.Dispose);
        await started.App.WaitForShutdownAsync();
        await started.App.DisposeAsync();
        return 0;
    }

    /// <summary>The web app on one loopback port: the WebSocket at "/", and nothing for a Host or an
    /// Origin that is not this engine's.</summary>
    public static WebApplication Build(EngineHub hub, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            if (!EngineHub.AllowedHost(http.Request.Host.Host, http.Request.Host.Port, hub.Port)) { http.Response.StatusCode = 403; return; }
            EngineHub.OriginKind kind = EngineHub.Classify(http.Request.Headers.Origin.ToString(), out string? site);
            if (kind == EngineHub.OriginKind.Refused) { http.Response.StatusCode = 403; return; }
            using var ws = await http.WebSockets.AcceptWebSocketAsync();
            await hub.Serve(ws, http.RequestAborted, site);
        });
        return app;
    }
}
