using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

/// <summary>Reads a material element's properties: the <c>params</c> rows ({pset, name, value})
/// that elements carry, and its <c>category</c>.</summary>
public static class MaterialFields
{
    public static MaterialFieldSet Of(Entity material)
    {
        var list = (material.Attrs["params"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(p => (string?)p["name"] is { Length: > 0 })
            .Select(p => new MaterialParam((string?)p["pset"] ?? "", (string)p["name"]!, p["value"]))
            .ToList();
        return new MaterialFieldSet(list, material.Str("category") ?? "");
    }
}
