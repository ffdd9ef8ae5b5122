using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Point lists as requests and attributes carry them: [[x, y, z], …] or [[x, y], …].</summary>
public static class PointLists
{
    /// <summary>The 3D points; an entry that is not three numbers is skipped where lenient, refused where not.</summary>
    public static List<Vec3> Xyz(JsonNode? node, bool lenient)
    {
        var pts = new List<Vec3>();
        foreach (var item in node as JsonArray ?? [])
        {
            if (item is JsonArray { Count: >= 3 } p && Json.Number(p[0]) is { } x && Json.Number(p[1]) is { } y && Json.Number(p[2]) is { } z)
                pts.Add(new Vec3(x, y, z));
            else if (!lenient) throw new CommandException("A point is [x, y, z].");
        }
        return pts;
    }

    /// <summary>The plan points; entries that are not two numbers are skipped.</summary>
    public static IReadOnlyList<Vec2> Xy(JsonNode? node) => [.. (node as JsonArray ?? []).Select(Args.TryPoint).OfType<Vec2>()];
}
