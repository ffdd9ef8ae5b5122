using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Rebar;

/// <summary>A hook at a bar's end: the angle it is bent through (degrees, turning left) and its straight length (metres).</summary>
public sealed record Hook(double Angle, double Length)
{
    /// <summary>A hook as stored, {angle, length}; null where there is none, or it has no length.</summary>
    public static Hook? From(JsonNode? n) =>
        n is JsonObject o && Json.Number(o["length"]) is double length and > 0
            ? new Hook(Json.Number(o["angle"]) ?? 90, length) : null;
}
