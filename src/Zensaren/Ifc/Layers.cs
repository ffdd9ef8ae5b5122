using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Ifc;

/// <summary>The layers an IfcMaterialLayerSet keeps ("layers": [{material, thickness, core}]), and which is its core.</summary>
public static class Layers
{
    public static IReadOnlyList<MaterialLayer> Read(Entity set) =>
        [.. (set.Attrs["layers"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(l => (string?)l["material"] is { Length: > 0 })
            .Select(l => new MaterialLayer((string)l["material"]!, Json.Number(l["thickness"]) ?? 0, l["core"] is JsonValue v && v.TryGetValue(out bool c) && c))];

    /// <summary>The core layer's place: the one marked so, else the thickest.</summary>
    public static int CoreIndex(IReadOnlyList<MaterialLayer> layers)
    {
        for (int i = 0; i < layers.Count; i++) if (layers[i].Core) return i;
        int best = 0;
        for (int i = 1; i < layers.Count; i++) if (layers[i].Thickness > layers[best].Thickness) best = i;
        return best;
    }
}
