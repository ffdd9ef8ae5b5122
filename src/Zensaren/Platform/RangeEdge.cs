using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>One edge of a view range: a level (<c>self</c>, the view's own storey; <c>above</c> and
/// <c>below</c>, its neighbours; or a storey's id) and an offset from it, in metres.</summary>
public sealed record RangeEdge(string Level, double Offset)
{
    public JsonObject ToJson() => new() { ["level"] = Level, ["offset"] = Offset };

    public static RangeEdge? From(JsonNode? n) =>
        n is JsonObject o && (string?)o["level"] is { Length: > 0 } level ? new RangeEdge(level, Json.Number(o["offset"]) ?? 0) : null;
}
