using Zensaren.Platform;
using Zensaren.Protocol;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Zensaren.Host;

/// A web caller allows itself over time: the origin that a person allowed once does not have
/// to be asked again.
public sealed class WebConnect
{
    private readonly object _lock = new();

    private readonly EngineHub _hub;

    /// Every tracked web caller.
    private readonly List<EngineHub.Client> _connections = new();

    /// The requests awaiting the person, by origin: a second one coalesces into the first.
    private readonly Dictionary<string, Pending> _pending = new();

    /// The denials, by origin, with the moment the cool-down ends.
    private readonly Dictionary<string, DateTimeOffset> _refusedUntil = new();

    private int _count;

    public WebConnect(EngineHub hub, ConnectedSites sites) { _hub = hub; Sites = sites; }

    /// <summary>How long the app waits for the person's answer before refusing for that turn.</summary>
    public static TimeSpan AskTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>How long a refused site must wait before asking again (not forever: the denial holds across reloads but not across days).</summary>
    public static TimeSpan DenyCooldown { get; set; } = TimeSpan.FromMinutes(10);

    public ConnectedSites Sites { get; }

    public void Track(EngineHub.Client c) { lock (_lock) _connections.Add(c); }

    private EngineHub.Client[] Connections() { lock (_lock) return _connections.ToArray(); }

    /// <summary>A paired client left: stop tracking it, cancel a request only it was waiting for,
    /// and refresh the panel (its connections count went down).</summary>
    public async Task Forget(EngineHub.Client c)
    {
        Pending? cancelled = null;
        bool had;
        lock (_lock)
        {
            had = _connections.Remove(c);
            // Copied to a list because entries are removed from the dictionary while looping. Only
            // the last emptied request is reported as withdrawn; a client waits on at most one
            // origin's request, since its own origin keys the dictionary.
            foreach (Pending p in _pending.Values.ToList())
            {
                p.Waiting.RemoveAll(w => ReferenceEquals(w.Client, c));
                if (p.Waiting.Count == 0) { _pending.Remove(p.Origin); cancelled = p; }
            }
        }
        if (cancelled != null)
        {
            cancelled.Timeout.Cancel();
            await _hub.TellLocal("pair.done", new JsonObject
            {
                ["requestId"] = cancelled.RequestId, ["origin"] = cancelled.Origin,
                ["decision"] = "withdrawn",
            });
        }
        // Only a paired client was counted in the panel, so only its leaving refreshes it.
        if (had && c.Web is { Paired: true }) await TellSites();
    }

    // -------------------------------------------------------------------- the shell's calls

    /// <summary>The handshake's reply: the same answer for the allowed and the refused, because
    /// the handshake is authentication and not a capability check (the pill learns right there
    /// whether this site is paired).</summary>
    public JsonObject Hello(WebAccess web) => new()
    {
        ["engine"] = "zensaren", ["ok"] = true, ["product"] = _hub.Session.Product.Id,
        ["version"] = Session.AppVersion, ["paired"] = web.Paired,
        ["edit"] = web.Paired && web.Edit,
    };

    /// <summary>
    /// A paired-forever origin is answered at once; otherwise the request waits for the person
    /// (<see cref="Answer"/>) or for the timeout. Returns null when the answer will come later -
    /// the rest of the read loop must go on meanwhile.
    /// </summary>
    public async Task<JsonObject?> Request(EngineHub.Client client, JsonNode? id, JsonObject p)
    {
        WebAccess web = client.Web ?? throw new CommandException("This window is the app's own: it needs no pairing.");
        // An already paired client is answered again without a new participant or dialog.
        if (web.Paired) return Granted(web);

        string? name = ((string?)p["name"])?.Trim();
        // Blank names become null; others are cut to at most 60 characters.
        name = name is { Length: > 0 } ? name[..Math.Min(name.Length, 60)] : null;
        bool wantsEdit = p["edit"] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

        ConnectedSite? remembered = Sites.Find(web.Origin);
        // A remembered origin is granted at once with its stored edit right, without asking the
        // person.
        if (remembered != null) { await Grant(client, name, remembered.Edit, remembered: true); return Granted(web); }

        Pending ask;
        lock (_lock)
        {
            // A refused origin inside its cool-down is refused at once; an expired entry is left
            // in place and simply ignored.
            if (_refusedUntil.TryGetValue(web.Origin, out DateTimeOffset until) && until > DateTimeOffset.UtcNow)
                return new JsonObject { ["granted"] = false, ["reason"] = "denied" };
            // A second request from the same origin joins the open one instead of showing another
            // dialog; a client asking twice is listed once, keeping its first id.
            if (_pending.TryGetValue(web.Origin, out Pending? existing))
            {
                if (!existing.Waiting.Any(w => ReferenceEquals(w.Client, client)))
                    existing.Waiting.Add((client, id?.DeepClone()));
                return null;
            }
            // The request id is 16 random bytes in unpadded base64url, 22 characters, so the
            // dialog can name a request without exposing the origin as the key; Answer looks it up
            // by this id.
            ask = new Pending(Base64Url(RandomNumberGenerator.GetBytes(16)), web.Origin, name, wantsEdit);
            ask.Waiting.Add((client, id?.DeepClone()));
            _pending[web.Origin] = ask;
        }
        await _hub.TellLocal("pair.ask", new JsonObject
        {
            ["requestId"] = ask.RequestId, ["origin"] = ask.Origin,
            ["name"] = ask.Name, ["wantsEdit"] = ask.WantsEdit,
        });
        // Not awaited: the read loop must go on while the timer runs.
        _ = ExpireLater(ask);
        return null;
    }

    private async Task ExpireLater(Pending ask)
    {
        try { await Task.Delay(AskTimeout, ask.Timeout.Token); }
        catch (TaskCanceledException) { return; }   // answered, withdrawn or the client left
        lock (_lock)
        {
            // Answer, Forget or Revoke may already have removed this request, or a newer one for
            // the same origin may have replaced it; only the very same instance is expired here,
            // so a later request is never timed out by an older timer.
            if (!_pending.TryGetValue(ask.Origin, out Pending? current) || !ReferenceEquals(current, ask))
                return;     // someone answered first
            _pending.Remove(ask.Origin);
        }
        foreach ((EngineHub.Client c, JsonNode? id) in ask.Waiting)
            ReplyTo(c, id, new JsonObject { ["granted"] = false, ["reason"] = "timeout" });
        await _hub.TellLocal("pair.done", new JsonObject
        {
            ["requestId"] = ask.RequestId, ["origin"] = ask.Origin, ["decision"] = "timeout",
        });
    }

    // -------------------------------------------------------------------- the person's calls (the app's own connection)

    /// <summary>pair.answer: once / always / deny, for the request the dialog was showing.</summary>
    public async Task<JsonObject> Answer(JsonObject p)
    {
        string requestId = (string?)p["requestId"] ?? throw new CommandException("Which request?");
        string decision = (string?)p["decision"] ?? throw new CommandException("The decision is once, always or deny.");
        if (decision is not ("once" or "always" or "deny"))
            throw new CommandException("The decision is once, always or deny.");
        bool edit = p["edit"] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

        Pending ask;
        lock (_lock)
        {
            ask = _pending.Values.FirstOrDefault(x => x.RequestId == requestId)
                  ?? throw new CommandException("There is no such request: it was answered, withdrawn or it expired.");
            // Removed under the lock before any reply, so a racing timeout or second answer finds
            // nothing and does nothing.
            _pending.Remove(ask.Origin);
            // Any non-deny answer clears an earlier cool-down; a deny starts one, e.g. refused at
            // 12:00 with the default ten minutes means requests return "denied" until 12:10.
            if (decision == "deny") _refusedUntil[ask.Origin] = DateTimeOffset.UtcNow + DenyCooldown;
            else _refusedUntil.Remove(ask.Origin);
        }
        // Stops ExpireLater's delay; it returns on cancellation without touching the dictionary.
        ask.Timeout.Cancel();
        if (decision == "always") Sites.Set(ask.Origin, edit);

        foreach ((EngineHub.Client c, JsonNode? id) in ask.Waiting)
        {
            if (decision == "deny") ReplyTo(c, id, new JsonObject { ["granted"] = false, ["reason"] = "denied" });
            else { await Grant(c, ask.Name, edit, remembered: decision == "always"); ReplyTo(c, id, Granted(c.Web!)); }
        }
        await _hub.TellLocal("pair.done", new JsonObject
        {
            ["requestId"] = requestId, ["origin"] = ask.Origin, ["decision"] = decision,
            ["edit"] = decision != "deny" && edit,
        });
        return new JsonObject
        {
            ["origin"] = ask.Origin, ["decision"] = decision,
            ["edit"] = decision != "deny" && edit,
            ["connections"] = decision == "deny" ? 0 : ask.Waiting.Count,
        };
    }

    private static JsonObject Granted(WebAccess web) =>
        new() { ["granted"] = true, ["edit"] = web.Edit, ["remembered"] = web.Remembered };

    /// <summary>Replies to a request that arrived as a call (the wire has a response to write at once).</summary>
    private static void ReplyTo(EngineHub.Client c, JsonNode? id, JsonObject result)
    {
        // A request without an id was a notification, so nothing is written back.
        if (id != null) c.Post(BinaryFrame.Encode(new Reply(id, result)));
    }

    private async Task Grant(EngineHub.Client c, string? name, bool edit, bool remembered)
    {
        WebAccess? web = c.Web;
        if (web == null) return;
        int n;
        // The counter makes participant ids unique (w1, w2, ...) and picks a color in turn; n = 7
        // gives Colors[2].
        lock (_lock) n = ++_count;
        string host = WebOrigins.HostOf(web.Origin);
        string who = name is { Length: > 0 } ? $"{name} ({host})" : host;
        web.Name = name;
        web.Remembered = remembered;
        // Created as a reader; SetEdit below sets the real role on it.
        Participant participant = new($"w{n}", who, Colors[n % Colors.Length], "reader");
        c.Participant = participant;
        SetEdit(c, edit);
        // Paired is set only after the participant and caller exist, since Forget and List read it
        // to decide whether the client counts.
        web.Paired = true;
        _hub.Admit(c);
        await _hub.BroadcastPresence();
        await TellSites();
    }

    /// The edit of a paired client changes the right to call AND moves the presence role:
    /// roles are for everyone to see.
    private static void SetEdit(EngineHub.Client c, bool edit)
    {
        string role = edit ? "editor" : "reader";
        // Callers of SetEdit must pass a client with a Web; unpaired clients without a participant
        // only get the flag changed.
        c.Web!.Edit = edit;
        if (c.Participant is { } participant)
        {
            participant.Role = role;
            c.Caller = new Caller(participant.Id, role);
        }
    }

    // -------------------------------------------------------------------- the panel (pair.list / pair.set / pair.revoke)

    public JsonObject List()
    {
        EngineHub.Client[] live = Connections().Where(c => c.Web is { Paired: true }).ToArray();
        return new JsonObject
        {
            ["sites"] = new JsonArray(Sites.List().Select(s =>
            {
                JsonObject o = s.ToJson();
                // Counts live paired clients per stored site; sites approved only once appear
                // under connections but not here.
                o["connected"] = live.Count(c => c.Web!.Origin == s.Origin);
                return (JsonNode?)o;
            }).ToArray()),
            ["connections"] = new JsonArray(live.Select(c => (JsonNode?)new JsonObject
            {
                ["origin"] = c.Web!.Origin, ["name"] = c.Web.Name,
                ["edit"] = c.Web.Edit, ["remembered"] = c.Web.Remembered,
                ["participant"] = c.Participant?.Id,
            }).ToArray()),
        };
    }

    public async Task<JsonObject> Set(JsonObject p)
    {
        string origin = WebOrigins.NormalizeTyped((string?)p["origin"]) ?? throw new CommandException("That is not a site's origin (https://name[:port]).");
        if (!WebOrigins.Pairable(origin)) throw new CommandException("Only an https site that is not this app's own can be connected.");
        bool edit = p["edit"] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
        Sites.Set(origin, edit);
        // Setting a site by hand lifts any cool-down from an earlier refusal or revoke.
        lock (_lock) _refusedUntil.Remove(origin);
        foreach (EngineHub.Client c in Connections().Where(c => c.Web is { Paired: true } && c.Web.Origin == origin))
        {
            SetEdit(c, edit);
            // A client paired once becomes remembered once its origin is stored.
            c.Web!.Remembered = true;
        }
        await _hub.BroadcastPresence();
        await TellSites();
        return List();
    }

    public async Task<JsonObject> Revoke(JsonObject p)
    {
        string origin = WebOrigins.NormalizeTyped((string?)p["origin"]) ?? throw new CommandException("That is not a site's origin (https://name[:port]).");
        bool removed = Sites.Revoke(origin);
        Pending? ask;
        lock (_lock)
        {
            // Revoking also starts a cool-down, so a dropped page cannot ask again at once, even
            // if the origin was never stored.
            _refusedUntil[origin] = DateTimeOffset.UtcNow + DenyCooldown;
            _pending.Remove(origin, out ask);
        }
        if (ask != null)
        {
            ask.Timeout.Cancel();
            await _hub.TellLocal("pair.done", new JsonObject
            {
                ["requestId"] = ask.RequestId, ["origin"] = origin, ["decision"] = "deny",
            });
        }
        int dropped = 0;
        // All clients of the origin are matched, paired or still waiting; each is marked unpaired
        // and limited to the unpaired caller before its socket is closed.
        foreach (EngineHub.Client c in Connections().Where(c => c.Web?.Origin == origin))
        {
            c.Web!.Paired = false;
            c.Caller = Unpaired;
            dropped++;
            await _hub.Disconnect(c, WebSocketCloseStatus.PolicyViolation,
                "The user revoked this site's access to Zensaren.");
        }
        await TellSites();
        JsonObject result = List();
        result["revoked"] = removed;
        result["dropped"] = dropped;
        return result;
    }

    private Task TellSites() => _hub.TellLocal("sites", List());

    private static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The only methods a pairing client may call (EngineHub vets).</summary>
    public static readonly string[] UnpairedMethods = { "pair.request", "engine.hello" };
    /// <summary>
    /// A paired client without edit still reaches these besides what its role allows.
    /// </summary>
    public static readonly string[] PairedOwnMethods = { "pair.request", "engine.hello", "presence.update" };
    public static readonly Caller Unpaired = new("web", "none");

    private static readonly string[] Colors = { "#0c8599", "#5c940d", "#c2255c", "#6741d9", "#f08c00" };

    /// A request waiting for the person: everyone who asked while it was open waits for the one
    /// that was shown, and is answered with it.
    private sealed class Pending
    {
        public Pending(string requestId, string origin, string? name, bool wantsEdit)
            { RequestId = requestId; Origin = origin; Name = name; WantsEdit = wantsEdit; }

        public string RequestId { get; }
        public string Origin { get; }
        public string? Name { get; }
        public bool WantsEdit { get; }
        public List<(EngineHub.Client Client, JsonNode? Id)> Waiting { get; } = new();
        public CancellationTokenSource Timeout { get; } = new();
    }
}
