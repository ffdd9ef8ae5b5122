using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Where a user put a label by hand: its point in the view and its angle (degrees); either may be absent.</summary>
public sealed record LabelPlace(Vec2? At, double? Angle)
{
    public static LabelPlace From(JsonObject o) =>
        new(o["at"] is JsonArray { Count: >= 2 } ? Args.PointOf(o["at"]) : null, Json.Number(o["angle"]));

    public bool IsEmpty => At is null && Angle is null;
}
