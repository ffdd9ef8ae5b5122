using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A symbol's drawing, as a ZensarenSymbol's "def" keeps it: strokes ("paths": [{points,
/// closed}]) in paper mm about its insertion point, up along y.</summary>
public sealed class SymbolDef
{
    public sealed record Path(IReadOnlyList<(double X, double Y)> Points, bool Closed);

    public IReadOnlyList<Path> Paths { get; }

    private SymbolDef(IReadOnlyList<Path> paths) => Paths = paths;

    /// <summary>The drawing a def holds, or null where it has no stroke of two points or more.</summary>
    public static SymbolDef? From(JsonNode? def)
    {
        if (def?["paths"] is not JsonArray paths) return null;
        var read = paths.OfType<JsonObject>().Select(p => new Path(
                [.. (p["points"] as JsonArray ?? []).OfType<JsonArray>()
                    .Where(x => x.Count >= 2 && Json.Number(x[0]) is not null && Json.Number(x[1]) is not null)
                    .Select(x => (Json.Number(x[0])!.Value, Json.Number(x[1])!.Value))],
                p["closed"] is JsonValue c && c.TryGetValue(out bool closed) && closed))
            .Where(p => p.Points.Count >= 2).ToList();
        return read.Count > 0 ? new SymbolDef(read) : null;
    }

    /// <summary>The def in its normal form, which two equal drawings share.</summary>
    public JsonObject ToJson() => new()
    {
        ["paths"] = new JsonArray([.. Paths.Select(p => (JsonNode)new JsonObject
        {
            ["points"] = new JsonArray([.. p.Points.Select(x => (JsonNode)new JsonArray(Math.Round(x.X, 6), Math.Round(x.Y, 6)))]),
            ["closed"] = p.Closed,
        })]),
    };
}
