using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drafting.Cad;

/// <summary>A drafted ellipse or elliptic arc: centre, major half-axis as a vector, minor to major
/// ratio, and the parameter angles (radians) it runs between.</summary>
public sealed record Ellipse(Vec2 C, Vec2 M, double Ratio, double Start, double End) : Shape
{
    /// <summary>Whether it goes all the way round.</summary>
    public bool Whole => Math.Abs(Geo.NormAngle(End - Start)) < 1e-12;

    public override JsonNode ToJson() => new JsonObject
    {
        ["kind"] = "ellipse", ["c"] = J(C), ["m"] = J(M), ["ratio"] = Ratio, ["start"] = Start, ["end"] = End,
    };
}
