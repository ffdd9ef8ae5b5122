using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

/// <summary>
/// הגדרות הזיון של המודל — צביעה לפי קוטר, גובה טקסט, בלון, פלדה, אורכי מקטעים, כיסוי,
/// סגנונות תוויות, אורך מוט מסחרי ואורך חפיפה.
/// </summary>
public sealed record RebarSettings(
    bool ColorByDiameter = true,
    double TextHeight = 2.5,
    double Balloon = 7.5,
    string Steel = "B500C",
    bool SegmentLengths = false,
    double Cover = 0.025,
    IReadOnlyDictionary<string, JsonObject> Labels = null,
    /// <summary>אורך מוט מסחרי (מ').</summary>
    double StockLength = RebarSettings.DefaultStock,
    /// <summary>אורך חפיפה (מ') — null = לפי קוטר (LapDiameters × קוטר).</summary>
    double? LapLength = null)
{
    public const string Key = "rebarSettings";
    /// <summary>אורך מוט מסחרי ברירת מחדל (מ').</summary>
    public const double DefaultStock = 12;
    /// <summary>מספר הקטרים לאורך החפיפה כש-`LapLength=null`.</summary>
    public const double LapDiameters = 50;

    /// <summary>
    /// A null Labels argument becomes an empty map, so ToJson and Resolved never see null.
    /// </summary>
    public IReadOnlyDictionary<string, JsonObject> Labels { get; init; } = Labels ?? new Dictionary<string, JsonObject>();

    /// <summary>אורך חפיפה לקוטר נתון — השדה המפורש או LapDiameters × קוטר.</summary>
    public double LapOf(double diameter) => LapLength ?? LapDiameters * diameter;

    /// <summary>הגדרות הזיון של המודל (attr) או ברירת מחדל.</summary>
    public static RebarSettings Of(IModelView m)
    {
        // A missing project or a non-object attr yields all defaults, and no stored field is read.
        if (Spatial.Project(m)?.Attrs[Key] is not JsonObject o) return new();
        var labels = new Dictionary<string, JsonObject>();
        if (o["labels"] is JsonObject lo)
            foreach (var (k, n) in lo)
                if (n is JsonObject jo && LabelStyle.Kinds.Contains(k)) labels[k] = jo;
        // A missing or non-boolean value counts as true, so only an explicit false turns colouring
        // off.
        bool byDiameter = o["colorByDiameter"] is not JsonValue jby || !jby.TryGetValue<bool>(out var v) || v;
        return new RebarSettings(
            byDiameter, Json.Number(o["textHeight"]) ?? 2.5, Json.Number(o["balloon"]) ?? 7.5,
            (string)o["steel"] ?? "B500C",
            o["segmentLengths"] is JsonValue s && s.TryGetValue<bool>(out var g) && g,
            Json.Number(o["cover"]) ?? 0.025, labels,
            Json.Number(o["stockLength"]) is { } sl && sl > 0 ? sl : DefaultStock,
            Json.Number(o["lapLength"]) is { } ld && ld > 0 ? ld : null);
    }

    /// <summary>ה-attr של ההגדרות כפי שנשמרו (סגנונות התוויות גולמיים).</summary>
    public JsonObject ToJson() => new()
    {
        ["colorByDiameter"] = ColorByDiameter, ["textHeight"] = TextHeight, ["balloon"] = Balloon,
        ["steel"] = Steel, ["segmentLengths"] = SegmentLengths, ["cover"] = Cover,
        ["labels"] = new JsonObject(Labels.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value.DeepClone()))),
        ["stockLength"] = StockLength, ["lapLength"] = LapLength,
    };

    /// <summary>ההגדרות כפי שיחולו — סגנון מפוענח לכל סוג תווית.</summary>
    public JsonObject Resolved()
    {
        var o = ToJson();
        // Replaces the raw stored styles with one resolved style for every kind, including kinds
        // with nothing stored.
        o["labels"] = new JsonObject(LabelStyle.Kinds.Select(k =>
            KeyValuePair.Create(k, (JsonNode)LabelStyle.Resolve(k, this).ToJson())));
        return o;
    }
}
