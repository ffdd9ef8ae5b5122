/*
 * Handles the engine's own methods outside the model dispatcher. Each request is checked against
 * what a remote site may call, routed by method name or prefix, and answered with a reply frame
 * carrying the request's id. Only the measure methods take the shared model gate, and they hold it
 * just while the live measures are read or changed. Script questions and support calls answer
 * later through ReplyWhenAnswered, so for them the handler returns null at once. Local
 * participants created here share one counter and one colour palette.
 */
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Protocol;

namespace Zensaren.Host;

/// <summary>The engine's own methods: what it says of itself, presence, pairing, scripts, measures,
/// support, extensions and sharing. They run beside the model's gate; measures read the model, so
/// they take it.</summary>
public sealed partial class EngineHub
{
    /// <summary>
    /// Counts the local participants created so far; Interlocked keeps the numbers distinct across
    /// concurrent connections, and a number is never reused.
    /// </summary>
    private int _locals;
    private static readonly string[] LocalColors = ["#1971c2", "#e8590c", "#2f9e44", "#9c36b5", "#e03131"];

    private async Task<byte[]?> HandleOwn(JsonObject msg, Client? client, Caller caller)
    {
        // Cloned because a JsonNode can have only one parent, and this id is placed into a new
        // reply.
        JsonNode? id = msg["id"]?.DeepClone();
        string method = (string)msg["method"]!;
        var p = msg["params"] as JsonObject ?? [];
        try
        {
            // A site reaches only what connecting and being in the room need; the rest is the window's.
            if (caller.Remote && Array.IndexOf(WebConnect.PairedOwnMethods, method) < 0)
                throw new CommandException("Only this computer's window may do that.");
            JsonNode? result;
            switch (method)
            {
                case "engine.hello":
                    // A web client gets its site's greeting; a connection without a site, and the
                    // app's own window, get the plain hello.
                    result = client?.Web is { } w ? Web.Hello(w) : Hello();
                    break;
                case "pair.request":
                    if (client is null) throw new CommandException("This window is the app's own: it needs no pairing.");
                    result = await Web.Request(client, id, p);
                    // A null result sends no reply frame from here.
                    if (result is null) return null;
                    break;
                case "pair.answer": result = await Web.Answer(p); break;
                case "pair.list" or "sites.list": result = Web.List(); break;
                case "pair.set": result = await Web.Set(p); break;
                case "pair.revoke": result = await Web.Revoke(p); break;
                case "presence.update":
                    result = await Presence(client, p);
                    break;
                case "script.kernel":
                    if (client is null || !Scripts.IsKernel((string?)p["token"])) throw new CommandException(ScriptHost.NotKernel);
                    // Marks the connection as the kernel; script.ask later compares StepKey with
                    // KernelKey to choose the flag it passes to Ask.
                    client.StepKey = Scripts.KernelKey;
                    result = new JsonObject { ["kernel"] = true };
                    break;
                case "script.ask":
                    if (client is null) throw new CommandException("A question needs a connection to answer on.");
                    // The answer task is started and not awaited; returning null sends no frame
                    // now, and ReplyWhenAnswered is given the id to answer with later.
                    _ = ReplyWhenAnswered(client, id, Scripts.Ask(p, client, client.StepKey == Scripts.KernelKey));
                    return null;
                case "support.report" or "support.messages":
                    if (client is null) throw new CommandException("Support answers on a connection.");
                    _ = ReplyWhenAnswered(client, id, method == "support.report" ? Support.Report(p, Session.AppVersion) : Support.Messages(p));
                    return null;
                case "extensions.fetch":
                    byte[] bytes = await ExtensionFetch.Fetch((string?)p["url"] ?? "");
                    // The bytes travel base64-encoded inside the JSON; size is the raw byte count
                    // before encoding.
                    result = new JsonObject { ["size"] = bytes.Length, ["data"] = Convert.ToBase64String(bytes) };
                    break;
                case "extensions.licence":
                    // A missing body is posted as an empty JSON object, and the response body is
                    // decoded as UTF-8 text.
                    var (status, type, body) = await ExtensionFetch.Post((string?)p["url"] ?? "", p["body"]?.ToJsonString() ?? "{}");
                    result = new JsonObject { ["status"] = status, ["type"] = type, ["body"] = System.Text.Encoding.UTF8.GetString(body) };
                    break;
                default:
                    // Methods not listed above are routed by prefix; script.selected also starts
                    // TellSelection without awaiting it.
                    if (method.StartsWith("script.", StringComparison.Ordinal))
                    {
                        result = await Scripts.Handle(method, p);
                        if (method == "script.selected") _ = TellSelection();
                    }
                    else if (method.StartsWith("measure.", StringComparison.Ordinal)) result = await Measure(client, method, p);
                    else if (method.StartsWith("share.", StringComparison.Ordinal)) result = Sharing.Handle(method, p);
                    else throw new CommandException($"There is no method „{method}”.");
                    break;
            }
            // A request without an id gets no frame, whether it succeeded or failed.
            return id is null ? null : BinaryFrame.Encode(new Reply(id, result));
        }
        catch (Exception e) when (e is CommandException or InvalidOperationException or ExprException)
        {
            // Only these three exception types become error replies; any other exception leaves
            // this method to its caller.
            return id is null ? null : BinaryFrame.Encode(new Reply(id, null, e.Message));
        }
    }

    /// <summary>A client says where it is and what it is doing; everyone is told.</summary>
    private async Task<JsonNode?> Presence(Client? client, JsonObject p)
    {
        if (client is null) throw new CommandException("Presence is a connection's.");
        if (client.Participant is null)
        {
            // The first local participant gets n = 1: id l1, name "This computer (1)", colour
            // LocalColors[1]; n = 5 wraps round to LocalColors[0].
            int n = Interlocked.Increment(ref _locals);
            client.Participant = new Participant($"l{n}", $"This computer ({n})", LocalColors[n % LocalColors.Length], "owner");
        }
        // Only a connection without a site may rename itself; the name is trimmed, a blank one is
        // ignored, and it is cut to 60 characters.
        if (client.Web is null && ((string?)p["name"])?.Trim() is { Length: > 0 } name) client.Participant.Name = name[..Math.Min(name.Length, 60)];
        // The presence is replaced whole by a clone taken from the request; a missing or
        // non-object value becomes an empty object.
        client.Participant.Presence = (p["presence"] as JsonObject)?.DeepClone() as JsonObject ?? [];
        // Everyone is told first, and only then does the caller get PresenceJson's answer as its
        // reply.
        await BroadcastPresence();
        return PresenceJson();
    }

    /// <summary>The live measures and watches of a connection, read under the model's gate.</summary>
    private async Task<JsonNode?> Measure(Client? client, string method, JsonObject p)
    {
        // Without a client the hub itself owns the measures, so each connection's definitions stay
        // apart from the others'.
        object owner = (object?)client ?? this;
        string name = (string?)p["name"] ?? "";
        // The gate is released in finally, so a Live call that throws never leaves the model's
        // gate held.
        await _gate.WaitAsync();
        try
        {
            return method switch
            {
                "measure.define" => Live.Define(owner, p),
                "measure.get" => Live.Get(owner, name),
                "measure.remove" => Live.Remove(owner, name),
                "measure.list" => Live.List(owner),
                "measure.watch" => Live.AddWatch(owner, p),
                "measure.unwatch" => Live.Unwatch(owner, (string?)p["watch"] ?? ""),
                _ => throw new CommandException($"There is no method „{method}”."),
            };
        }
        finally { _gate.Release(); }
    }

    private sealed partial class SocketClient
    {
        /// <summary>Says goodbye with a reason; a socket already gone is let be.</summary>
        public async Task CloseOutput(WebSocketCloseStatus status, string reason)
        {
            // Closing a socket that is already closed, disposed or in the wrong state throws;
            // those failures are ignored.
            try { await socket.CloseOutputAsync(status, reason, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        }
    }
}
