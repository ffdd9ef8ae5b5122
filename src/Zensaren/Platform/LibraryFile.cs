using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A library sent around as a file: a JSON object that names its format and version, the
/// project it came from, and the format's own content beside them.</summary>
public static class LibraryFile
{
    /// <summary>A file format: its name and the newest version this build reads and writes.</summary>
    public sealed record Spec(string Format, int Version);

    /// <summary>A file as read: its whole root object.</summary>
    public sealed record Loaded(JsonObject Root);

    /// <summary>The format of that name, at the version this build writes.</summary>
    public static Spec Of(string format) => new(format, 1);

    /// <summary>The project's name, which a file written from it says it came from.</summary>
    public static string? SourceOf(IModelView m) => Spatial.Project(m)?.Name;

    /// <summary>The file: format, version and source first, then the content.</summary>
    public static JsonObject Write(Spec spec, JsonObject content, string? source)
    {
        var o = new JsonObject { ["format"] = spec.Format, ["version"] = spec.Version };
        if (source is { Length: > 0 }) o["source"] = source;
        foreach (var (k, v) in content) o[k] = v?.DeepClone();
        return o;
    }

    /// <summary>Reads a file of this format; text that is not one, or one from a newer version, is refused.</summary>
    public static Loaded Read(string text, Spec spec)
    {
        JsonNode? n;
        try { n = JsonNode.Parse(text); }
        catch (JsonException) { throw new CommandException($"The file is not a {spec.Format} file (it does not read as JSON)."); }
        if (n is not JsonObject o || (string?)o["format"] != spec.Format)
            throw new CommandException($"The file is not a {spec.Format} file.");
        if (Json.Number(o["version"]) is not { } v || v < 1 || v > spec.Version)
            throw new CommandException($"The file's version is not one this Zensaren reads (up to {spec.Version}).");
        return new Loaded(o);
    }
}
