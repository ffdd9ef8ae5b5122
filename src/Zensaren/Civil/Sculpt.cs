using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// <summary>One sculpting stroke on a terrain: where, how wide, and what it does to the ground
/// under it, strongest in the middle and fading to nothing at its radius.</summary>
public sealed class SculptDab
{
    public static readonly string[] Kinds = ["raise", "lower", "flatten", "smooth"];

    public required string Kind { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Radius { get; init; }
    public double Amount { get; init; }
    public double Level { get; init; }
    public double Strength { get; init; }

    /// <summary>A stroke from its JSON, or null for an unknown kind or a radius that is not above zero.</summary>
    public static SculptDab? From(JsonObject o)
    {
        if ((string?)o["kind"] is not { } kind || !Kinds.Contains(kind) || Json.Number(o["radius"]) is not > 0) return null;
        return new SculptDab
        {
            Kind = kind, X = Json.Number(o["x"]) ?? 0, Y = Json.Number(o["y"]) ?? 0, Radius = Json.Number(o["radius"])!.Value,
            Amount = Json.Number(o["amount"]) ?? 0, Level = Json.Number(o["level"]) ?? 0,
            Strength = Math.Clamp(Json.Number(o["strength"]) ?? 0.5, 0, 1),
        };
    }

    public JsonNode ToJson() => new JsonObject
    {
        ["kind"] = Kind, ["x"] = X, ["y"] = Y, ["radius"] = Radius, ["amount"] = Amount, ["level"] = Level, ["strength"] = Strength,
    };

    /// <summary>How much the stroke weighs at a plan distance from its centre: 1 there, 0 at its radius.</summary>
    public double Weight(double d) => d >= Radius ? 0 : 0.5 * (1 + Math.Cos(Math.PI * d / Radius));
}

/// <summary>A terrain's sculpting: its strokes (attrs "sculpts"), applied in order to its points.</summary>
public static class Sculpt
{
    public static List<SculptDab> Of(Entity e) =>
        [.. (e.Attrs["sculpts"] as JsonArray ?? []).OfType<JsonObject>().Select(SculptDab.From).OfType<SculptDab>()];

    /// <summary>The points moved by the strokes; breakline points (those the edges join) stay put,
    /// as breaklines are surveyed lines.</summary>
    public static List<Vec3> Apply(List<Vec3> pts, List<(int, int)> edges, List<SculptDab> strokes)
    {
        if (strokes.Count == 0) return pts;
        var fixedPts = edges.SelectMany(e => new[] { e.Item1, e.Item2 }).ToHashSet();
        var p = pts.ToList();
        foreach (var dab in strokes)
        {
            var c = new Vec2(dab.X, dab.Y);
            // Smoothing pulls toward the weighted mean height of the ground under the stroke.
            double mean = 0, sum = 0;
            if (dab.Kind == "smooth")
                foreach (var q in p)
                    if (dab.Weight((q.Xy - c).Length) is > 0 and var w) { mean += q.Z * w; sum += w; }
            for (int i = 0; i < p.Count; i++)
            {
                if (fixedPts.Contains(i)) continue;
                double w = dab.Weight((p[i].Xy - c).Length);
                if (w <= 0) continue;
                double z = p[i].Z;
                z = dab.Kind switch
                {
                    "raise" => z + dab.Amount * w,
                    "lower" => z - dab.Amount * w,
                    "flatten" => z + (dab.Level - z) * dab.Strength * w,
                    _ => sum > 0 ? z + (mean / sum - z) * dab.Strength * w : z,
                };
                p[i] = p[i] with { Z = z };
            }
        }
        return p;
    }
}
