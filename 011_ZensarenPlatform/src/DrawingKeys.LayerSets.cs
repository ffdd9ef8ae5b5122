using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

public static partial class DrawingKeys
{
    /// <summary>Stand-in for the layer sets of issue 14 (Architecture), which are not in the build yet:
    /// an element's layers as its own <c>layers</c> list them ({material}), in order. To go once
    /// Zensaren.Platform.LayerSets is on main.</summary>
    private static class LayerSets
    {
        public static IReadOnlyList<LayerBand>? BandsOf(IModelView m, string id) =>
            (m.Get(id)?.Attrs["layers"] as JsonArray)?.OfType<JsonObject>().Select((l, i) => new LayerBand((string?)l["material"], i)).ToList();
    }

    private sealed record LayerBand(string? Material, int Index);
}
