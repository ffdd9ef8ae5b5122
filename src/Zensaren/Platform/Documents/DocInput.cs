using System.Text.Json.Nodes;

namespace Zensaren.Platform.Documents;

/// <summary>One question a document asks its author: its key (a placeholder names it as input.key), its label,
/// and the answer it takes when none is given.</summary>
public sealed record DocInput(string Key, string Label, string? Default = null)
{
    public JsonNode ToJson()
    {
        var o = new JsonObject { ["key"] = Key, ["label"] = Label };
        if (Default is not null) o["default"] = Default;
        return o;
    }

    /// <summary>An input as stored or sent: {key, label?, default?}; null when it names no key.</summary>
    public static DocInput? From(JsonNode? n) =>
        n is JsonObject o && ((string?)o["key"])?.Trim() is { Length: > 0 } key
            ? new DocInput(key, ((string?)o["label"])?.Trim() is { Length: > 0 } l ? l : key, (string?)o["default"])
            : null;
}
