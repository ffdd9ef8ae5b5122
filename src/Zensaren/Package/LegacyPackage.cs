using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Package;

/// <summary>
/// A legacy workspace: the plain JSON file the engine kept before the project format, {"format":
/// "zensaren-workspace", "entities": [{id, class, name, predefinedType?, attrs}], "relations": [{id,
/// kind, relating, related, attrs?}]}. It opens by migrating into the session; saving then writes a
/// project file beside it, never over it.
/// </summary>
public static class LegacyPackage
{
    public const string Format = "zensaren-workspace";

    public sealed record Workspace(string Path, JsonArray Entities, JsonArray Relations);

    /// <summary>Whether the file is a legacy workspace (a JSON object of that format, not a zip).</summary>
    public static bool Is(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            if (f.ReadByte() is not '{') return false;
            f.Position = 0;
            using var doc = JsonDocument.Parse(f);
            return doc.RootElement.TryGetProperty("format", out var fmt) && fmt.ValueKind == JsonValueKind.String && fmt.GetString() == Format;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    public static Workspace Read(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException("The workspace is not a JSON object.");
        return new Workspace(path, root["entities"] as JsonArray ?? [], root["relations"] as JsonArray ?? []);
    }
}

/// <summary>A legacy workspace brought into the session: what reads becomes the model, what does not
/// is left out with a note.</summary>
public static class LegacyImport
{
    public sealed record Result(Diff Diff, List<string> Notes);

    public static Result Run(Session session, LegacyPackage.Workspace w)
    {
        var notes = new List<string>();
        var entities = new List<Entity>();
        var ids = new HashSet<string>();
        foreach (var o in w.Entities.OfType<JsonObject>())
        {
            if ((string?)o["id"] is not { Length: > 0 } id || (string?)o["class"] is not { Length: > 0 } cls || !ids.Add(id))
            { notes.Add("An element without an id and a class, or with an id twice, was left out."); continue; }
            entities.Add(new Entity(id, cls, (string?)o["name"] ?? cls, o["attrs"]?.DeepClone() as JsonObject ?? [], (string?)o["predefinedType"]));
        }
        var relations = new List<Relation>();
        foreach (var o in w.Relations.OfType<JsonObject>())
        {
            var related = (o["related"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().Where(ids.Contains).ToList();
            if ((string?)o["id"] is not { Length: > 0 } id || (string?)o["kind"] is not { } kind || (string?)o["relating"] is not { } relating
                || !ids.Contains(relating) || related.Count == 0 || !ids.Add(id))
            { notes.Add("A relation that names no element of the workspace was left out."); continue; }
            relations.Add(new Relation(id, kind, relating, related, o["attrs"]?.DeepClone() as JsonObject));
        }
        // The project goes beside the workspace: a save must not write over the old file.
        string project = Path.ChangeExtension(w.Path, ZensarenPackage.Suffix);
        if (project.Equals(w.Path, StringComparison.OrdinalIgnoreCase)) project = Path.ChangeExtension(w.Path, null) + " (migrated)" + ZensarenPackage.Suffix;
        notes.Add($"Migrated from a legacy workspace: {entities.Count} elements, {relations.Count} relations. Saving writes {Path.GetFileName(project)}.");
        return new Result(session.Load(entities, relations, project, new Dictionary<string, string>()), notes);
    }
}
