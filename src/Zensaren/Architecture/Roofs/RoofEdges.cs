using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

/// <summary>A roof's per-edge settings kept with their edges when its outline is redrawn.</summary>
public static class RoofEdges
{
    /// <summary>For each new edge, the old edge that starts at the same corner, or -1.</summary>
    public static int[] Match(IReadOnlyList<Vec2> old, IReadOnlyList<Vec2> now) =>
        [.. now.Select(p => Enumerable.Range(0, old.Count).FirstOrDefault(k => (old[k] - p).Length < 1e-6, -1))];

    public static void Renumber(JsonObject attrs, int[] map)
    {
        if (attrs["edges"] is not JsonArray edges) return;
        var moved = new JsonArray([.. map.Select(k => k >= 0 && k < edges.Count ? edges[k]?.DeepClone() : null)]);
        if (moved.Any(x => x != null)) attrs["edges"] = moved; else attrs.Remove("edges");
    }
}
