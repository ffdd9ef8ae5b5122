using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Stairs;

/// <summary>A stair type (its <c>spec</c>): the shape, the width, the tread (the rules' target where none
/// is given), the rules it is built by, and its plan symbol.</summary>
public sealed record StairSpec(string Shape, double Width, double? Tread, StairRules Rules, StairPlanSymbols? Symbols = null)
{
    /// <summary>The spec a type holds; null where it is missing or cannot be read.</summary>
    public static StairSpec? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        try { return n.Deserialize(ArchitectureCatalogJson.Default.StairSpec) is { Rules: not null, Shape: not null } s ? s : null; }
        catch (JsonException) { return null; }
    }

    public JsonObject ToJson() => (JsonObject)JsonSerializer.SerializeToNode(this, ArchitectureCatalogJson.Default.StairSpec)!;
}
