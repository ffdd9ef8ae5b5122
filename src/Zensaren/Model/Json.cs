using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// <summary>Reading the JSON that requests and attributes carry.</summary>
public static class Json
{
    /// <summary>A finite number, whether parsed or built in code, or null for anything else.</summary>
    public static double? Number(JsonNode? node)
    {
        if (node is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return null;
        double d = v.TryGetValue(out double x) ? x
            : v.TryGetValue(out int i) ? i
            : v.TryGetValue(out long l) ? l
            : v.TryGetValue(out float f) ? f
            : v.TryGetValue(out decimal m) ? (double)m
            : double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
        return double.IsFinite(d) ? d : null;
    }
}
