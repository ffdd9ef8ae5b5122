/*
 * A drafted straight line between two points, written as a line-kind shape.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drafting.Cad;

/// <summary>A drafted straight line.</summary>
public sealed record Line(Vec2 A, Vec2 B) : Shape
{
    public override JsonNode ToJson() => new JsonObject { ["kind"] = "line", ["a"] = J(A), ["b"] = J(B) };
}
