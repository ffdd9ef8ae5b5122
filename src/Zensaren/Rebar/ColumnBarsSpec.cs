using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Rebar;

/// <summary>A column type's longitudinal cage ("bars"): whether it has one, bars on each face (corners counted),
/// their diameter, the lap of starter bars past the top, the mark, its label style, and how the bars end.</summary>
public sealed record ColumnBarsSpec(bool Enabled, int PerFace, double Diameter, double Lap, int Mark, JsonObject? Label, string Top)
{
    /// <summary>How the bars end at the top: run on as starter bars, hooked, or by whether a column stands above.</summary>
    public static readonly string[] Tops = ["starter", "hooks", "auto"];

    public static ColumnBarsSpec Default() => new(true, 3, 0.016, 0.8, 0, null, "auto");

    public static ColumnBarsSpec? Of(Entity type)
    {
        if (type.Attrs["bars"] is not JsonObject o) return null;
        var d = Default();
        return new(o["enabled"] is JsonValue v && v.TryGetValue(out bool on) ? on : d.Enabled,
            (int)(Json.Number(o["perFace"]) ?? d.PerFace), Json.Number(o["diameter"]) ?? d.Diameter,
            Json.Number(o["lap"]) ?? d.Lap, (int)(Json.Number(o["mark"]) ?? 0), o["label"]?.DeepClone() as JsonObject,
            (string?)o["top"] is { } t && Tops.Contains(t) ? t : d.Top);
    }

    public JsonNode ToJson()
    {
        var o = new JsonObject { ["enabled"] = Enabled, ["perFace"] = PerFace, ["diameter"] = Diameter, ["lap"] = Lap, ["mark"] = Mark, ["top"] = Top };
        if (Label is not null) o["label"] = Label.DeepClone();
        return o;
    }
}
