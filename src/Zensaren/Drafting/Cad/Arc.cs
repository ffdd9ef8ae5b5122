using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drafting.Cad;

/// <summary>A drafted arc: centre, radius, and the angles (radians) it runs anticlockwise between.</summary>
public sealed record Arc(Vec2 C, double R, double Start, double End) : Shape
{
    /// <summary>The angle it sweeps anticlockwise from its start to its end, above zero.</summary>
    public double Sweep => Geo.NormAngle(End - Start) is var s && s > 1e-12 ? s : 2 * Math.PI;

    public override JsonNode ToJson() => new JsonObject { ["kind"] = "arc", ["c"] = J(C), ["r"] = R, ["start"] = Start, ["end"] = End };
}
