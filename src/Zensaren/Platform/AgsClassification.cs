using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The AGS legend code a tag's data carries (a ground description's <c>GEOL_LEG</c>), stamped on the tag once.</summary>
public static class AgsClassification
{
    public static string? CodeOf(Entity tag) =>
        tag.Attrs["data"] is JsonObject d && d.FirstOrDefault(kv => kv.Key.Equals("GEOL_LEG", StringComparison.OrdinalIgnoreCase)).Value is JsonValue v
            && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
}
