/*
 * Starts an engine hub inside the test process on a loopback port and gives tests a WebSocket
 * client to talk to it. Start builds the hub from a Session and modules, starts the web app
 * through EnginePort.StartAsync from a base taken off a shared counter, then writes the reported
 * port back into the hub and its scripts. Connect opens a socket to that port, with an Origin
 * header if one is given. Each Client runs one background reader that turns text frames into
 * queued events, binary diff frames into both Diffs and events, and other binary frames into
 * replies matched by id to waiting requests. Call, Download and Refused all go through Ask.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Host;
using Zensaren.Platform;

namespace Zensaren.Tests;

/// An engine started in this process as the start joins it, on a loopback port of its own.
public sealed class Engine : IAsyncDisposable
{
    public EngineHub Hub { get; }
    public int Port { get; private set; }
    public string UserDir { get; }
    private Microsoft.AspNetCore.Builder.WebApplication? _app;
    /// <summary>
    /// Port base for this process: ProcessId % 2000 is taken first, then times 10. For example, pid
    /// 12345 gives 345 * 10 = 3450, so the base is 24450. Test processes with different ids
    /// therefore usually start from different ports.
    /// </summary>
    private static int _next = 21000 + Environment.ProcessId % 2000 * 10;

    private Engine(EngineHub hub, string userDir) { Hub = hub; UserDir = userDir; }

    /// Points as a request gives them: [[x, y(, z)], …].
    public static JsonArray Pts(params double[][] p) => new([.. p.Select(x => (JsonNode)new JsonArray([.. x.Select(v => (JsonNode)v)]))]);

    /// Opens a project of two storeys, Ground (l0, at 0) and First (l1, at 3).
    public static async Task OpenTwoStoreys(Client c)
    {
        // A fresh temp directory on each call, so every open reads its own file.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "two.json");
        File.WriteAllText(file, """
            {"format":"zensaren-workspace","entities":[{"id":"project","class":"IfcProject","name":"Project","attrs":{}},
             {"id":"l0","class":"IfcBuildingStorey","name":"Ground","attrs":{"elevation":0}},
             {"id":"l1","class":"IfcBuildingStorey","name":"First","attrs":{"elevation":3}}]}
            """);
        await c.Call("project.open", new() { ["path"] = file });
    }

    public static async Task<Engine> Start(string? userDir = null, IZensarenModule[]? modules = null)
    {
        // A new temp directory by default. Passing an earlier engine's UserDir lets a second start
        // read what the first one stored.
        userDir ??= Directory.CreateTempSubdirectory("zensaren-test").FullName;
        modules ??= Program.Modules();
        // The hub exists before the web app, because Program.Build needs it to build the app.
        var hub = new EngineHub(new Session(Program.Product(modules), modules), PackageFiles.Create(), null, userDir);
        var engine = new Engine(hub, userDir);
        // Interlocked.Add moves the shared base on by ten for each start and returns the new
        // value. For example, with base 24450 the first engine asks from 24460 and the next from
        // 24470, so concurrent starts never ask from the same base.
        var started = await EnginePort.StartAsync(p => Program.Build(hub, p), null, Interlocked.Add(ref _next, 10), 10, TextWriter.Null);
        engine._app = started.App;
        // The port is known only once the start returns, so the hub and its scripts get it here,
        // after binding.
        engine.Port = hub.Port = hub.Scripts.Port = started.Port;
        return engine;
    }

    public async Task<Client> Connect(string? origin = null)
    {
        var ws = new ClientWebSocket();
        if (origin is not null) ws.Options.SetRequestHeader("Origin", origin);
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/"), CancellationToken.None);
        return new Client(ws);
    }

    public async ValueTask DisposeAsync()
    {
        // The scripts are disposed before the web app is.
        Hub.Scripts.Dispose();
        if (_app is not null) await _app.DisposeAsync();
    }

    /// A WebSocket client: replies by id, events in the order they came.
    public sealed class Client : IAsyncDisposable
    {
        private readonly ClientWebSocket _ws;
        /// <summary>
        /// Keyed by the id's text. Ask stores 7 as "7", and Read writes the reply's numeric id 7
        /// with ToJsonString, which also gives "7". A reply with no id uses the key "null".
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _waiting = new();
        /// <summary>
        /// Completed when the reader ends, so that Event stops waiting at once instead of running
        /// out its timeout.
        /// </summary>
        private readonly BlockingCollection<JsonObject> _events = new();
        /// <summary>
        /// Bytes that followed a reply's header, kept under the same key as _waiting until Download
        /// takes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _payloads = new();
        private int _id;
        /// <summary>
        /// Read adds to this list under a lock on it, so readers should lock it too.
        /// </summary>
        public List<JsonObject> Diffs { get; } = [];
        public Task Reading { get; }

        /// <summary>
        /// Reading starts at construction. The Reading task ends when the server closes the socket
        /// or the socket fails, and tests wait on it to see a close.
        /// </summary>
        public Client(ClientWebSocket ws) { _ws = ws; Reading = Task.Run(Read); }

        private async Task Read()
        {
            // A 64 KiB buffer. Larger messages are joined in the MemoryStream across several
            // receives until EndOfMessage.
            var buffer = new byte[1 << 16];
            try
            {
                while (true)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await _ws.ReceiveAsync(buffer, CancellationToken.None);
                        // A close ends the loop, and the finally block then completes the event
                        // queue.
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        ms.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    byte[] data = ms.ToArray();
                    if (r.MessageType == WebSocketMessageType.Text) { _events.Add((JsonObject)JsonNode.Parse(data)!); continue; }
                    // A binary frame is a 4-byte little-endian header length n, then n bytes of
                    // JSON header, then any payload. For example, with n = 20 in a 120-byte frame
                    // the header is bytes 4 to 23 and the payload is the last 96 bytes.
                    int n = BinaryPrimitives.ReadInt32LittleEndian(data);
                    var header = (JsonObject)JsonNode.Parse(data.AsSpan(4, n))!;
                    // Diffs go both to the Diffs list and to the event queue.
                    if ((string?)header["event"] == "diff") { lock (Diffs) Diffs.Add(header); _events.Add(header); }
                    else
                    {
                        string key = header["id"]?.ToJsonString() ?? "null";
                        // The payload is stored before the waiter is released, so Download finds
                        // it once Ask returns.
                        if (data.Length > 4 + n) _payloads[key] = data[(4 + n)..];
                        // A reply that nobody is waiting for is dropped, though its payload stays
                        // stored.
                        if (_waiting.TryRemove(key, out var done)) done.SetResult(header);
                    }
                }
            }
            catch (WebSocketException) { }
            finally { _events.CompleteAdding(); }
        }

        public async Task Send(string text) =>
            await _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        /// The whole reply: {id, result} or {id, error}.
        public async Task<JsonObject> Ask(string method, JsonObject? p = null)
        {
            int id = Interlocked.Increment(ref _id);
            // The continuation runs asynchronously, so SetResult in Read does not run the test's
            // code on the reader thread and stall reading.
            var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before the send, so a fast reply cannot arrive before
            // anyone is waiting for it.
            _waiting[id.ToString()] = done;
            await Send(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = p ?? [] }.ToJsonString());
            // Throws a TimeoutException if no reply comes within 20 seconds.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }

        /// The result, or the test fails with the error.
        public async Task<JsonNode?> Call(string method, JsonObject? p = null)
        {
            var reply = await Ask(method, p);
            Assert.True(reply["error"] is null, $"{method}: {reply["error"]}");
            return reply["result"];
        }

        /// The result, and the file that came after the reply's header.
        public async Task<(JsonNode? Result, byte[] File)> Download(string method, JsonObject? p = null)
        {
            var reply = await Ask(method, p);
            Assert.True(reply["error"] is null, $"{method}: {reply["error"]}");
            // The payload is taken out once. It is empty when the reply carried none.
            return (reply["result"], _payloads.TryRemove(reply["id"]!.ToJsonString(), out var file) ? file : []);
        }

        /// The error's message.
        public async Task<string> Refused(string method, JsonObject? p = null) =>
            (string?)(await Ask(method, p))["error"] ?? throw new Xunit.Sdk.XunitException($"{method} was not refused");

        /// The next script.output of that type, skipping others.
        public JsonObject Output(string type)
        {
            JsonObject data;
            // Every script.output of another type is consumed and lost. Each Event call gets its
            // own 20 seconds.
            do data = (JsonObject)Event("script.output")["data"]!; while ((string?)data["type"] != type);
            return data;
        }

        /// The next event of that name, skipping others.
        public JsonObject Event(string name, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // One deadline covers all the events skipped along the way, and the time left is
            // clamped at zero. TryTake returns false on timeout or when the queue is completed and
            // empty. Events with other names are thrown away.
            while (_events.TryTake(out var e, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
                if ((string?)e["event"] == name) return e;
            throw new Xunit.Sdk.XunitException($"no {name} event");
        }

        public async ValueTask DisposeAsync()
        {
            // This only sends the close. The exception is swallowed when the server has already
            // closed the socket.
            try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (WebSocketException) { }
            _ws.Dispose();
        }
    }
}
