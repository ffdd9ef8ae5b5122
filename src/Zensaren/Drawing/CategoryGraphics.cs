using System.Text.Json.Nodes;

namespace Zensaren.Drawing;

/// <summary>How a category of elements draws in a view, where the view sets it: its fill, whether it
/// hides, the hatch of its cuts, its line colour and weight.</summary>
public sealed record CategoryGraphics(string? FillColor, bool Hidden, string? CutHatch, string? LineColor, string? LineWeight)
{
    /// <summary>A category's entry of a graphics set; null where there is none.</summary>
    public static CategoryGraphics? From(JsonNode? n) => n is JsonObject o
        ? new((string?)o["fillColor"], o["hidden"] is JsonValue h && h.TryGetValue(out bool b) && b, (string?)o["cutHatch"], (string?)o["lineColor"], (string?)o["lineWeight"])
        : null;
}
