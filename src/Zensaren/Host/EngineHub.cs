using System.Text;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Protocol;
using Zensaren.Platform;

namespace Zensaren.Host;

/// <summary>
/// The single shared session in the API process. The desktop window is its first client;
/// a headless agent is a second one. There is one model, one drawing and one history, so every request is
/// serialised and every resulting change is pushed to every client.
/// </summary>
public sealed partial class EngineHub
{
    /// <summary>Where the engine can be reached in a web browser, filled in once it is listening.</summary>
    public int Port { get; set; }

    public string? ModulesDir { get; set; }

    public Session Session => _session;

    public Sharing Sharing { get; }

    public ScriptHost Scripts { get; }

    public LiveLinks Live { get; }

    public WebConnect Web { get; }

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly EngineDispatcher _dispatcher;
    private readonly Session _session;
    private readonly List<Client> _clients = [];

    /// <summary>How large one incoming message may be: from this computer, from a paired site, and from a
    /// site not paired yet, which can only say what connecting needs.</summary>
    public const long MaxOwnMessage = 512L << 20;
    public const long MaxSiteMessage = 100L << 20;
    public const long MaxUnpairedMessage = 64 << 10;

    public EngineHub(Session session, ProjectFiles files, Recovery? recovery = null, string? userDir = null)
    {
        _session = session;
        _dispatcher = new EngineDispatcher(session, files, recovery, new SupportDesk())
        {
            Templates = userDir is null ? null : new TemplateLibrary(Path.Combine(userDir, "templates")),
            Furniture = userDir is null ? null : new FurnitureLibrary(Path.Combine(userDir, "furniture"))
        };
        Sharing = new Sharing(this);
        Scripts = new ScriptHost(session.Product.Modules.Contains("scripting"), userDir, o => TellLocal("script.output", o));
        Live = new LiveLinks(session);
        Web = new WebConnect(this, new ConnectedSites(userDir));
        // The history asks the hub for an author's name by id, so edits show who is in the room
        // now; "me" always resolves to the host.
        session.History.AuthorName = id => Participant(id)?.Name;
        // Fire and forget: a delivery may finish on any thread, and Deliveries takes the gate
        // itself.
        session.DeliveryWaiting += () => _ = Deliveries();
    }

    /// <summary>Hands out what the finished deliveries brought: their changes to every client, and their
    /// outcome to the window.</summary>
    public async Task Deliveries()
    {
        await _gate.WaitAsync();
        try
        {
            foreach (DeliveryOutcome done in _session.TakeDeliveries())
            {
                if (done.Diff is not null)
                {
                    Broadcast(done.Diff);
                    AfterChange(done.Diff, null, false);
                }
                if (done.Status == "failed")
                    Console.Error.WriteLine($"[engine] Delivery „{done.Label}” failed: {done.Error}");
                await TellLocal("delivery", new JsonObject { ["label"] = done.Label, ["status"] = done.Status, ["error"] = done.Error });
            }
        }
        catch (Exception e) { Console.Error.WriteLine($"[engine] {e}"); }
        finally { _gate.Release(); }
    }

    /// <summary>What may connect per WebSocket: the folder's own pages, served by the engine itself.</summary>
    public static bool AllowedOrigin(string? origin) => WebOrigins.Own(origin);

    /// <summary>Only a name the user's own machine answers to.</summary>
    public static bool LoopbackHost(string? host) =>
        host is "127.0.0.1" or "localhost" or "[::1]" or "::1";

    /// <summary>The thing a request is reached at, read from its Host header: loopback and the port the
    /// engine is listening on. A hosts-file entry can point any name at 127.0.0.1, but it cannot change which
    /// port the engine listens on.</summary>
    public static bool AllowedHost(string? host, int? port, int listening) =>
        LoopbackHost(host) && port == listening;

    /// <summary>Who a connecting browser is: the folder's own page, a pairable site, or a page that is
    /// not in any way Zensaren's.</summary>
    public static OriginKind Classify(string? origin, out string? site)
    {
        site = null;
        // No Origin at all is the browser's programmer console or a local tool, not another site.
        if (string.IsNullOrEmpty(origin) || WebOrigins.Own(origin)) return OriginKind.Own;
        string? normalised = WebOrigins.Normalize(origin);
        if (normalised is not null && WebOrigins.Pairable(normalised)) { site = normalised; return OriginKind.Site; }
        return OriginKind.Refused;
    }

    /// <summary>What a sender may cost: a site not paired yet can only say what connecting needs.</summary>
    public static long MaxMessage(Client c) =>
        c.Web is { Paired: false } ? MaxUnpairedMessage : c.Web is not null ? MaxSiteMessage : MaxOwnMessage;

    /// <summary>What the engine says about itself in hello.</summary>
    public JsonObject Hello() => new()
    {
        ["engine"] = "zensaren",
        ["ok"] = true,
        ["product"] = _session.Product.Id,
        ["productName"] = _session.Product.Name,
        ["version"] = Session.AppVersion,
        ["pid"] = Environment.ProcessId,
        ["port"] = Port,
        ["project"] = _session.Path,
        ["modules"] = new JsonArray(_session.Product.Modules.Select(m => (JsonNode)JsonValue.Create(m)!).ToArray())
    };

    /// <summary>Drive one WebSocket: read commands, write replies and, when it receives changes, events.</summary>
    public async Task Serve(WebSocket ws, CancellationToken ct, string? site = null)
    {
        var client = new SocketClient(ws);
        if (site is null)
            Add(client);
        else
        {
            // A site is not one of the clients until the user pairs it; until then it may only ask to connect.
            client.Web = new WebAccess(site);
            client.Caller = WebConnect.Unpaired;
            Web.Track(client);
        }
        try
        {
            var buffer = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                // Read once per message: a site that pairs while a message is arriving keeps the
                // smaller unpaired limit until the next one.
                long limit = MaxMessage(client);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // The limit is checked before the chunk is written, so the buffered message
                    // never exceeds it; a sender over the limit is closed instead of having the
                    // message cut short.
                    if (ms.Length + result.Count > limit)
                    {
                        Console.Error.WriteLine(
                            $"[engine] A message over {limit >> 20} MB (from {(client.Web is { } w ? w.Origin : "this computer")}) was refused; the connection was closed.");
                        await client.CloseOutput(WebSocketCloseStatus.MessageTooBig, $"A message may be {limit} bytes at most.");
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                byte[]? reply;
                try { reply = await Handle(Encoding.UTF8.GetString(ms.ToArray()), client); }
                catch (Exception e) when (e is not OperationCanceledException and not WebSocketException)
                {
                    Console.Error.WriteLine($"[engine] {e}");
                    reply = null;
                }
                // Queued, not sent here: a slow client must not hold the one request mutex.
                if (reply is not null) client.Post(reply);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            await Remove(client);
        }
    }

    private sealed partial class SocketClient(WebSocket socket) : Client
    {
        private readonly SemaphoreSlim _sending = new(1, 1);

        public override Task SendBinary(byte[] frame) => Send(frame, WebSocketMessageType.Binary);
        public override Task SendText(string text) => Send(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);

        protected override void Drop() => socket.Abort();

        public override async Task Close(WebSocketCloseStatus status, string reason)
        {
            await CloseOutput(status, reason);
            socket.Abort();
        }

        private async Task Send(byte[] bytes, WebSocketMessageType type)
        {
            await _sending.WaitAsync();
            // One send at a time per socket, since WebSocket allows a single outstanding send; a
            // socket that is no longer open skips the send quietly.
            try { if (socket.State == WebSocketState.Open) await socket.SendAsync(bytes, type, true, CancellationToken.None); }
            finally { _sending.Release(); }
        }
    }

    private readonly Dictionary<string, CancellationTokenSource> _regenerating = [];

    /// <summary>Long enough for several drops back to back, short enough to feel immediate.</summary>
    public static TimeSpan RegenerateAfter { get; set; } = TimeSpan.FromMilliseconds(300);

    public void Add(Client c) { lock (_clients) _clients.Add(c); }

    /// <summary>Adds a client unless the hub already knows it.</summary>
    internal void Admit(Client c) { lock (_clients) { if (!_clients.Contains(c)) _clients.Add(c); } }

    /// <summary>Take a client off, tell the others if it was in the room, and close it with a reason.</summary>
    internal async Task Disconnect(Client c, WebSocketCloseStatus status, string reason)
    {
        bool present;
        lock (_clients) present = _clients.Remove(c);
        // One who connects and leaves on a refusal was never anyone's.
        if (present && c.Participant is not null) await BroadcastPresence();
        await c.Close(status, reason);
    }

    /// <summary>Take a client out, drop its presence, and let go of a step it was holding open and never closed.</summary>
    public async Task Remove(Client c)
    {
        bool had;
        // A refused or unpaired site was never added, so "had" is false and presence is not
        // broadcast for it.
        lock (_clients) had = _clients.Remove(c);
        // Complete comes first so no frame is queued for a client that is being taken apart.
        c.Complete();
        if (c.Web is not null) await Web.Forget(c);
        Scripts.Forget(c);
        Live.Forget(c);
        if (had && c.Participant is not null) await BroadcastPresence();

        object key = c.StepKey;
        // Only a client that still holds the session's open step causes a rollback; others leave
        // the session alone.
        if (!_session.OwnsStep(key)) return;
        // Another client with the same key still has the step open, so it is not ended here.
        if (Clients().Any(o => o.StepKey == key)) return;
        await _gate.WaitAsync();
        try
        {
            if (_session.RollbackFor(key) is { } undone)
            {
                Broadcast(undone);
                AfterChange(undone, null, true);
            }
        }
        finally { _gate.Release(); }
        // What the pass had queued goes where it would have gone.
        if (_session.DeliveriesWaiting) _ = Deliveries();
    }

    private Client[] Clients() { lock (_clients) return [.. _clients]; }

    /// <summary>A message that cannot go out is not the command's problem: the others still go.</summary>
    internal static async Task Safe(Task send)
    {
        try { await send; }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException
                                    or InvalidOperationException or OperationCanceledException) { }
    }

    /// <summary>Each part of a change goes to every client in the view its caller may see; each distinct view
    /// is encoded once.</summary>
    private void Broadcast(Diff diff)
    {
        foreach (Diff part in _dispatcher.Parts(diff))
        {
            // The cache is per part and keyed by caller author, so clients that see the same view
            // share one encoded frame; with ten local clients a part is encoded once, not ten
            // times.
            var byCaller = new Dictionary<string, byte[]>();
            foreach (Client c in Clients())
            {
                string caller = c.Caller.Author;
                if (!byCaller.TryGetValue(caller, out byte[]? frame))
                    byCaller[caller] = frame = _dispatcher.DiffFrame(part, caller);
                c.Post(frame);
            }
        }
    }

    /// <summary>A request from no client in particular.</summary>
    public Task<byte[]> Handle(string text) => Handle(text, null);

    public async Task<byte[]> Handle(string text, Client? client)
    {
        var caller = client?.Caller ?? Caller.Local;
        if (client is not null) caller = caller with { Connection = client.StepKey };

        // Before pairing, anything but the connect methods is answered with an error here and
        // never reaches the dispatcher or the gate.
        if (client?.Web is { Paired: false } && Unpaired(text) is { } turned)
            return turned;
        // These answer in their own time, so none of them may hold the gate the model's work runs under.
        if (Own(text) is { } own) return await HandleOwn(own, client, caller);

        await _gate.WaitAsync();
        try
        {
            // Progress belongs to the request holding the gate, and it is cleared after the call
            // so a later request cannot post to this client.
            _dispatcher.Progress = client is SocketClient asking
                ? o => asking.Post(new JsonObject { ["event"] = "progress", ["data"] = o }.ToJsonString())
                : null;
            (byte[] reply, Diff? diff) = await _dispatcher.HandleAsync(text, caller);
            // This is not in finally: if HandleAsync throws, Progress stays pointed at the old
            // client until the next request sets it again.
            _dispatcher.Progress = null;
            // Frames meant for the caller alone.
            foreach (byte[] frame in _dispatcher.TakeCallerFrames())
                client?.Post(frame);
            // A change counts as made by a script only when it came through the script kernel's
            // step key; that tells LiveLinks not to treat the script's own edits as a reason to
            // run it again.
            if (diff is not null) { Broadcast(diff); AfterChange(diff, client, client is not null && client.StepKey == Scripts.KernelKey); }
            return reply;
        }
        finally
        {
            _gate.Release();
            // Deliveries wait while a work step is open.
            if (!_session.StepOpen && _session.DeliveriesWaiting) _ = Deliveries();
        }
    }

    /// <summary>What may reach a site the user has not let in yet, and nothing else of Zensaren.</summary>
    private static byte[]? Unpaired(string text)
    {
        JsonNode? id = null;
        try
        {
            if (JsonNode.Parse(text) is JsonObject req)
            {
                // The id is copied so the error reply can carry it even after the parsed request
                // is thrown away.
                id = req["id"]?.DeepClone();
                if (req["method"] is JsonValue v && v.TryGetValue<string>(out string? method)
                    && Array.IndexOf(WebConnect.UnpairedMethods, method) >= 0)
                    return null;
            }
        }
        catch (JsonException) { }
        // Anything unreadable, or any method not on the list, gets this error with the request's
        // id if there was one.
        return BinaryFrame.Encode(new Reply(id, null,
            "This site is not connected to Zensaren: ask the user with pair.request first."));
    }

    /// <summary>The methods answered without waiting for the model's gate.</summary>
    private static readonly string[] OwnPrefixes = ["share.", "presence.", "cancel.", "extensions.", "script.", "measure.", "pair.", "sites.", "support.report", "support.messages", "render."];

    /// <summary>What may run while the model is working: sharing, presence, what the engine knows about
    /// itself, and scripts.</summary>
    private static JsonObject? Own(string text)
    {
        // A cheap substring test first, so most model requests are not parsed twice; the parse
        // below then checks that the match really is the method name and not text somewhere in the
        // body.
        if (!OwnPrefixes.Any(x => text.Contains("\"" + x, StringComparison.Ordinal))
            && !text.Contains("\"engine.hello\"", StringComparison.Ordinal)) return null;
        try
        {
            return JsonNode.Parse(text) is JsonObject msg
                && msg["method"] is JsonValue v
                && v.TryGetValue<string>(out string? method)
                && (OwnPrefixes.Any(x => method.StartsWith(x, StringComparison.Ordinal)) || method == "engine.hello")
                    ? msg : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Posts the reply to a request once its answer is ready, or the error it failed with.</summary>
    private static async Task ReplyWhenAnswered(Client client, JsonNode? id, Task<JsonObject> answer)
    {
        byte[] frame;
        try { frame = BinaryFrame.Encode(new Reply(id, await answer, null)); }
        catch (Exception e) when (e is CommandException or InvalidOperationException)
        {
            frame = BinaryFrame.Encode(new Reply(id, null, e.Message));
        }
        client.Post(frame);
    }

    /// <summary>After a change: the live notes to the clients they belong to, and the scripts to run again
    /// where scripting is on. What fails here is logged and must not take the change with it.</summary>
    private void AfterChange(Diff diff, Client? author, bool byScript)
    {
        List<LiveLinks.Note> notes;
        List<string> regenerate;
        // If LiveLinks fails, the change has already been broadcast and stays; only the notes and
        // the reruns are lost.
        try { (notes, regenerate) = Live.Changed(diff, author, byScript); }
        catch (Exception e) { Console.Error.WriteLine($"[engine] Measures after a change: {e}"); return; }

        // Only to a client that is still connected.
        Client[] here = Clients();
        // A note goes out only if its owner is still among the connected clients at the time of
        // sending.
        foreach (var note in notes)
            if (note.Owner is Client c && here.Contains(c))
                c.Post(new JsonObject { ["event"] = note.Event, ["data"] = note.Data }.ToJsonString());

        if (Scripts.Enabled)
            foreach (string scriptId in regenerate)
                Regenerate(scriptId);
    }

    /// <summary>Run a script again shortly after what it depends on has changed; a later change cancels the
    /// earlier wait.</summary>
    private void Regenerate(string scriptId)
    {
        var cts = new CancellationTokenSource();
        lock (_regenerating)
        {
            // A newer change cancels the pending wait, so a burst of edits within RegenerateAfter
            // reruns the script only once, after the last edit.
            if (_regenerating.Remove(scriptId, out CancellationTokenSource? earlier)) earlier.Cancel();
            _regenerating[scriptId] = cts;
        }
        _ = RegenerateSoon(scriptId, cts);
    }

    private async Task RegenerateSoon(string scriptId, CancellationTokenSource cts)
    {
        try { await Task.Delay(RegenerateAfter, cts.Token); } catch (TaskCanceledException) { return; }
        // The entry is removed only if it is still this run's source; a newer Regenerate may
        // already have put its own there.
        lock (_regenerating) { if (_regenerating.TryGetValue(scriptId, out CancellationTokenSource? latest) && latest == cts) _regenerating.Remove(scriptId); }

        int tries = 0;
        for (; ; )
        {
            // The code and its name are read together, under the gate.
            await _gate.WaitAsync();
            string name; string code;
            try
            {
                Zensaren.Model.Entity? script = _session.Model.Get(scriptId);
                if (script is null || script.Class != "ZensarenScript") return;
                code = script.Str("code") ?? "";
                name = script.Name;
            }
            finally { _gate.Release(); }
            // For a name like "walls.py" the run is labelled "walls regenerated".
            string stem = name.EndsWith(".py", StringComparison.OrdinalIgnoreCase) ? name[..^3] : name;

            // Trust is checked on a hash of the code as it is now, so a script edited since it was
            // trusted is not rerun.
            if (!Scripts.IsTrusted(ScriptHost.HashOf(code)))
            {
                await ScriptNote("err", "„" + name + "” was not run again: it is not trusted on this computer. Run it once from the Script panel and choose Trust.");
                return;
            }
            if (Scripts.RunningId is not null)
            {
                // Retries once a second while another script runs; after about 60 tries, roughly a
                // minute, it gives up with a note instead of queueing.
                if (tries++ >= 60) { await ScriptNote("err", "„" + name + "” was not run again: another script kept running."); return; }
                await Task.Delay(1000); continue;
            }
            try
            {
                if (await Scripts.Handle("script.run", new JsonObject { ["code"] = code, ["name"] = stem + " regenerated" })
                        is { } started && started["run"] is JsonValue v && v.TryGetValue<int>(out int pass))
                    _ = StopAfter(pass, name);
            }
            // Another rerun may have started between the check above and this run: it waits as above.
            catch (CommandException e) when (e.Message == ScriptHost.Running && tries++ < 60) { await Task.Delay(1000); continue; }
            catch (CommandException e) { await ScriptNote("err", "„" + name + "” was not run again: " + e.Message); }
            return;
        }
    }

    /// <summary>How long a script that is run again may take before it is stopped.</summary>
    public static TimeSpan RegenerateTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Stops a script run again if it is still running once the timeout has passed.</summary>
    private async Task StopAfter(int run, string name)
    {
        await Task.Delay(RegenerateTimeout);
        // A different run id means this run has already ended and another has started; that one is
        // not stopped.
        if (Scripts.RunningId != run) return;
        await ScriptNote("err", $"„{name}” took more than {RegenerateTimeout.TotalSeconds:0} s to run again: it was stopped, and nothing it did is kept.");
        try { await Scripts.Handle("script.stop", new JsonObject()); }
        catch (CommandException) { }
    }

    private Task ScriptNote(string level, string text) =>
        TellLocal("script.output", new JsonObject { ["type"] = "note", ["level"] = level, ["text"] = text });

    /// <summary>Tells the window what is selected now.</summary>
    private async Task TellSelection()
    {
        await _gate.WaitAsync();
        JsonObject view;
        // Read under the gate so the selection is not taken while a command is changing the model.
        try { view = Live.Selection(Scripts.Selection); }
        catch (Exception e) { Console.Error.WriteLine($"[engine] The selection: {e}"); return; }
        finally { _gate.Release(); }
        await TellLocal("selection", view);
    }

    /// <summary>Who is in the room now: each distinct participant among the clients, and whether sharing is on.</summary>
    public JsonObject PresenceJson()
    {
        var seen = new HashSet<Participant>();
        var list = new JsonArray();
        foreach (Client c in Clients())
            if (c.Participant is { } p && seen.Add(p)) list.Add(p.ToJson());
        return new JsonObject { ["participants"] = list, ["sharing"] = Sharing.Active };
    }

    /// <summary>Who is in the room, by id; "me" is the host, which is always there.</summary>
    public Participant? Participant(string id) =>
        id == "me" ? Sharing.Host : Clients().Select(c => c.Participant).FirstOrDefault(p => p?.Id == id);

    /// <summary>Presence changed: tell every client.</summary>
    public Task BroadcastPresence()
    {
        string frame = new JsonObject { ["event"] = "presence", ["data"] = PresenceJson() }.ToJsonString();
        foreach (Client c in Clients()) c.Post(frame);
        return Task.CompletedTask;
    }

    /// <summary>An event for the window: only to clients that are not remote.</summary>
    public Task TellLocal(string name, JsonNode? data)
    {
        string frame = new JsonObject { ["event"] = name, ["data"] = data }.ToJsonString();
        // Remote callers never get these events, even when they are connected.
        foreach (Client c in Clients().Where(c => !c.Caller.Remote)) c.Post(frame);
        return Task.CompletedTask;
    }

    /// <summary>What a connecting browser is: the engine's own page, a site that may pair, or refused.</summary>
    public enum OriginKind { Own, Site, Refused }

    public abstract class Client
    {
        public Participant? Participant { get; set; }

        /// <summary>The site this client connected from, if it is one.</summary>
        public WebAccess? Web { get; internal set; }

        public virtual Task Close(WebSocketCloseStatus status, string reason)
        {
            Drop();
            return Task.CompletedTask;
        }

        /// <summary>Who it acts for, and through what kind of browser: this machine's window, or a site asking.</summary>
        public Caller Caller { get; set; } = Caller.Local;

        /// <summary>What holds an open work step for this client: the client itself unless set.</summary>
        public object StepKey { get => _stepKey ?? this; set => _stepKey = value; }
        private object? _stepKey;

        // One queue and one writer per client, so a slow client holds up only itself.
        private readonly System.Threading.Channels.Channel<Func<Task>> _out =
            System.Threading.Channels.Channel.CreateUnbounded<Func<Task>>(
                new() { SingleReader = true });

        /// <summary>What may wait unsent for this client at once; past it the client is let go and the engine still works.</summary>
        public const int MaxFrames = 4096;
        public const long MaxBytes = 1L << 30;
        private long _waitingBytes;
        private int _waitingFrames;
        private int _dropped;
        private Task? _pump;

        public bool Dropped => Volatile.Read(ref _dropped) != 0;

        public void Post(byte[] frame) => Post(() => SendBinary(frame), frame.Length);
        public void Post(string text) => Post(() => SendText(text), text.Length);

        private void Post(Func<Task> send, long size)
        {
            if (Dropped) return;
            // Both counters go up before the check and come down only when the send runs, so a
            // refused post leaves them raised; that is harmless because the client is dropped and
            // posts nothing more.
            if (Interlocked.Increment(ref _waitingFrames) > MaxFrames || Interlocked.Add(ref _waitingBytes, size) > MaxBytes)
            {
                // Exchange makes the first overflowing post the only one that logs, completes the
                // queue and drops the socket, however many posts cross the limit at once.
                if (Interlocked.Exchange(ref _dropped, 1) == 0)
                {
                    Console.Error.WriteLine("[engine] A client fell behind and was let go.");
                    _out.Writer.TryComplete();
                    Drop();
                }
                return;
            }
            // The counters are decremented in finally, so a send that throws still frees its share
            // of the frame and byte limits.
            _out.Writer.TryWrite(async () =>
            {
                try { await Safe(send()); }
                finally
                {
                    Interlocked.Decrement(ref _waitingFrames);
                    Interlocked.Add(ref _waitingBytes, -size);
                }
            });
            // The pump starts on the first post only; the lock with ??= makes sure two posts
            // racing here start one reader, not two, which the single-reader channel requires.
            if (_pump is null) lock (_out) _pump ??= Task.Run(Pump);
        }

        private async Task Pump()
        {
            await foreach (Func<Task> send in _out.Reader.ReadAllAsync())
                await send();
        }

        public void Complete() => _out.Writer.TryComplete();

        /// <summary>Completes once everything queued before this call has been given to the socket.</summary>
        public Task Flushed()
        {
            var done = new TaskCompletionSource();
            // After Complete or a drop the writer refuses the marker; nothing more will be sent,
            // so the task returns at once instead of waiting forever.
            if (!_out.Writer.TryWrite(() => { done.TrySetResult(); return Task.CompletedTask; }))
                return Task.CompletedTask;
            if (_pump is null) lock (_out) _pump ??= Task.Run(Pump);
            return done.Task;
        }

        public abstract Task SendBinary(byte[] frame);
        public abstract Task SendText(string text);

        /// <summary>Cuts the connection off at once.</summary>
        protected abstract void Drop();
    }

    /// <summary>The support tool, off the engine's request path.</summary>
    private sealed class SupportDesk : ISupportDesk
    {
        /// <summary>
        /// These block on async support calls; the desk sits outside the request path, so this
        /// blocking does not hold the gate.
        /// </summary>
        public JsonObject Report(JsonObject p) => Support.Report(p, Session.AppVersion).GetAwaiter().GetResult();
        public JsonObject Messages(JsonObject p) => Support.Messages(p).GetAwaiter().GetResult();
        public void Open(string link, JsonObject p) => Support.Open(link, p);
    }
}
