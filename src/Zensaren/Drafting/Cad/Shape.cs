using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>A drafted shape's vector ink, as a DRAFT annotation keeps it in its <c>shape</c>:
/// <c>{kind: line|polyline|circle|arc|ellipse, …}</c>, points as [x, y], angles in radians.</summary>
public abstract record Shape
{
    public abstract JsonNode ToJson();

    protected static JsonArray J(Vec2 p) => new(p.X, p.Y);

    /// <summary>The shape a <c>shape</c> attribute holds, or null where it holds none.</summary>
    public static Shape? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        double Num(string k) => Json.Number(o[k]) ?? 0;
        Vec2 Pt(string k) => Args.PointOf(o[k]);
        return (string?)o["kind"] switch
        {
            "line" => new Line(Pt("a"), Pt("b")),
            "polyline" => new Polyline([.. (o["points"] as JsonArray ?? []).Select(Args.TryPoint).OfType<Vec2>()], o["closed"] is JsonValue c && c.TryGetValue(out bool closed) && closed),
            "circle" => new Circle(Pt("c"), Num("r")),
            "arc" => new Arc(Pt("c"), Num("r"), Num("start"), Num("end")),
            "ellipse" => new Ellipse(Pt("c"), Pt("m"), Num("ratio"), Num("start"), Num("end")),
            _ => null,
        };
    }
}
