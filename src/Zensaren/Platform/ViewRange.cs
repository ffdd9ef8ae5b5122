using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A plan's view range: the top of what it shows, the bottom of what it shows, and the depth
/// it still sees below that, each an edge at a level and an offset from it.</summary>
public sealed record ViewRange(RangeEdge Top, RangeEdge Bottom, RangeEdge Depth)
{
    public JsonObject ToJson() => new() { ["top"] = Top.ToJson(), ["bottom"] = Bottom.ToJson(), ["depth"] = Depth.ToJson() };

    /// <summary>The range a view stored, or null where it stored none (or not all three edges).</summary>
    public static ViewRange? From(JsonNode? n) =>
        n is JsonObject o && RangeEdge.From(o["top"]) is { } top && RangeEdge.From(o["bottom"]) is { } bottom && RangeEdge.From(o["depth"]) is { } depth
            ? new ViewRange(top, bottom, depth) : null;
}
