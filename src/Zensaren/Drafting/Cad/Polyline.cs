/*
 * A drafted polyline, kept as ordered points and a closed flag.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drafting.Cad;

/// <summary>A drafted polyline, open or closed.</summary>
public sealed record Polyline(IReadOnlyList<Vec2> Pts, bool Closed) : Shape
{
    /// <summary>
    /// The points are written as [x, y] pairs in list order.
    /// </summary>
    public override JsonNode ToJson() => new JsonObject
    {
        ["kind"] = "polyline", ["points"] = new JsonArray([.. Pts.Select(p => J(p))]), ["closed"] = Closed,
    };
}
