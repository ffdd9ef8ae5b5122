using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>Reading a request's arguments.</summary>
public static class Args
{
    /// <summary>The element ids a request names in "ids".</summary>
    public static IEnumerable<string> Ids(JsonObject a) =>
        a["ids"] is JsonArray ids
            ? ids.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>()
            : [];
}
