using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Protocol;

namespace Zensaren.Host;

/// <summary>
/// The model's requests: parses each one, runs the command or query that a module registered
/// under its method's name, and answers with a reply. A command's change comes back as a diff,
/// for the hub to send to every client. Only one request runs at a time (the hub's gate).
/// </summary>
public sealed class EngineDispatcher(Session session, ProjectFiles files, Recovery? recovery, ISupportDesk desk)
{
    public TemplateLibrary? Templates { get; init; }
    public FurnitureLibrary? Furniture { get; init; }

    /// <summary>Where the running request reports its progress, if its caller listens.</summary>
    public Action<JsonNode?>? Progress { get; set; }

    public Task<(byte[] Reply, Diff? Diff)> HandleAsync(string text, Caller caller)
    {
        JsonNode? id = null;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject msg) throw new CommandException("A request is a JSON object.");
            id = msg["id"]?.DeepClone();
            string method = msg["method"] is JsonValue v && v.TryGetValue(out string? m) ? m : throw new CommandException("The request names no method.");
            var p = msg["params"] as JsonObject ?? [];
            (JsonNode? result, Diff? diff) = Run(method, p, caller);
            return Task.FromResult((BinaryFrame.Encode(new Reply(id, result)), diff is { Empty: false } ? diff : null));
        }
        catch (JsonException) { return Failed(id, "The request is not JSON."); }
        catch (Exception e) when (e is CommandException or ModelException or ExprException or InvalidOperationException)
        {
            return Failed(id, e.Message);
        }
        catch (Exception e)
        {
            // A fault of the engine's own: logged, and answered, so the caller is not left waiting.
            Console.Error.WriteLine($"[engine] {e}");
            return Failed(id, "The engine failed: " + e.Message);
        }
    }

    private static Task<(byte[], Diff?)> Failed(JsonNode? id, string error) =>
        Task.FromResult((BinaryFrame.Encode(new Reply(id, null, error)), (Diff?)null));

    private (JsonNode?, Diff?) Run(string method, JsonObject p, Caller caller)
    {
        if (method == "support.open")
        {
            if (caller.Remote) throw new CommandException("Only this computer's window opens links.");
            desk.Open((string?)p["link"] ?? "", p);
            return (new JsonObject { ["opened"] = true }, null);
        }
        if (method is "project.open" or "project.save")
        {
            if (caller.Remote) throw new CommandException("Only this computer's window opens and saves project files.");
            return Project(method, p);
        }
        if (session.IsCommand(method))
        {
            if (!caller.MayEdit) throw new CommandException("This connection may look, not change the project.");
            return session.Run(method, p, caller.Author);
        }
        if (session.Knows(method)) return (session.Query(method, p), null);
        throw new CommandException($"There is no method „{method}”.");
    }

    /// <summary>project.open {path}: the file replaces the model. project.save {path?}: the model goes to
    /// the file (without a path, the one the session came from).</summary>
    private (JsonNode?, Diff?) Project(string method, JsonObject p)
    {
        try
        {
            if (method == "project.open")
            {
                string path = Path.GetFullPath((string?)p["path"] ?? throw new CommandException("Which file? (path)"));
                if (!File.Exists(path)) throw new CommandException($"There is no file {path}.");
                Diff diff = files.Open(session, path);
                return (new JsonObject { ["path"] = session.Path, ["notes"] = new JsonArray([.. files.LastNotes.Select(n => (JsonNode?)n)]) }, diff);
            }
            string to = Path.GetFullPath((string?)p["path"] ?? session.Path ?? throw new CommandException("Where to? The project has no file yet (path)."));
            var report = files.Save(session, to);
            return (new JsonObject { ["path"] = to, ["warnings"] = new JsonArray([.. report.Warnings.Select(w => (JsonNode?)w)]) }, null);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            throw new CommandException(e.Message);
        }
    }

    /// <summary>A change in the pieces it is sent in: here, whole.</summary>
    public IEnumerable<Diff> Parts(Diff diff) => [diff];

    /// <summary>A diff as one frame: its header lists the nodes and render items, and each render
    /// item's positions (float32) and indices (uint32) are ranges of the payload, in bytes.</summary>
    public byte[] DiffFrame(Diff part, string author)
    {
        using var payload = new MemoryStream();
        var render = new JsonArray();
        foreach (RenderItem r in part.Render)
        {
            long at = payload.Length;
            payload.Write(MemoryMarshal.AsBytes(r.Positions.AsSpan()));
            long indices = payload.Length;
            payload.Write(MemoryMarshal.AsBytes(r.Indices.AsSpan()));
            render.Add(new JsonObject
            {
                ["nodeId"] = r.NodeId, ["key"] = r.Key, ["color"] = r.Color,
                ["positions"] = new JsonArray(at, indices - at), ["indices"] = new JsonArray(indices, payload.Length - indices),
            });
        }
        var header = new JsonObject
        {
            ["event"] = "diff",
            ["reset"] = part.Reset,
            ["nodes"] = new JsonArray(part.Nodes.Select(n => (JsonNode?)n.Data.DeepClone()).ToArray()),
            ["removed"] = new JsonArray(part.RemovedNodes.Select(x => (JsonNode?)x).ToArray()),
            ["render"] = render,
            ["renderRemoved"] = new JsonArray(part.RenderRemoved.Select(x => (JsonNode?)x).ToArray()),
        };
        return BinaryFrame.Encode(header, payload.ToArray());
    }

    /// <summary>Frames the last request left for its caller alone: no request of this build leaves any.</summary>
    public IEnumerable<byte[]> TakeCallerFrames() => [];
}
