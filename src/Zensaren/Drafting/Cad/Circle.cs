using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drafting.Cad;

/// <summary>A drafted circle: its centre and radius.</summary>
public sealed record Circle(Vec2 C, double R) : Shape
{
    public override JsonNode ToJson() => new JsonObject { ["kind"] = "circle", ["c"] = J(C), ["r"] = R };
}
