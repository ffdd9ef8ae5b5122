using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Drawing;

/// <summary>The weights of a sheet's frame lines, in paper mm, by line (outer, inner, ...).</summary>
public static class FrameLines
{
    /// <summary>The book with the raw standard's "frameLines" read in: positive weights only.</summary>
    public static StyleBook With(StyleBook b, JsonObject? raw)
    {
        if (raw?["frameLines"] is not JsonObject o) return b;
        var weights = o.Select(kv => (kv.Key, W: Json.Number(kv.Value))).Where(x => x.W is > 0 and <= 5)
            .ToDictionary(x => x.Key, x => x.W!.Value);
        return weights.Count == 0 ? b : b with { FrameWeights = weights };
    }
}
