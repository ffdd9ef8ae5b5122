using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>The loads the user places: points, lines and areas on a storey, each a value along one
/// of six directions, in its load case.</summary>
public static class UserLoads
{
    public static readonly string[] Directions = ["down", "up", "+x", "-x", "+y", "-y"];

    /// <summary>The element classes by kind.</summary>
    public static readonly Dictionary<string, string> Classes = new()
    {
        ["point"] = "IfcStructuralPointAction", ["line"] = "IfcStructuralCurveAction", ["area"] = "IfcStructuralPlanarAction",
    };

    /// <summary>The largest value a load may have, in its unit (kN, kN/m, kN/m²).</summary>
    public const double MaxValue = 1e5;

    public static void CheckValue(double v)
    {
        if (!double.IsFinite(v) || v <= 0) throw new CommandException("A load's value is a number more than nothing.");
        if (v > MaxValue) throw new CommandException($"A load of {v} is beyond what a building carries (at most {MaxValue}).");
    }

    public static string Unit(string kind) => kind switch { "point" => "kN", "line" => "kN/m", _ => "kN/m²" };

    public static Vec3 Along(string direction) => direction switch
    {
        "up" => Vec3.UnitZ, "+x" => new(1, 0, 0), "-x" => new(-1, 0, 0), "+y" => new(0, 1, 0), "-y" => new(0, -1, 0),
        _ => new(0, 0, -1),
    };

    /// <summary>The load's corners in space: its plan points at its storey's level plus its own z.</summary>
    public static IReadOnlyList<Vec3> Points(IModelView m, Entity load)
    {
        var z = (m.Get(load.Str("storeyId") ?? "")?.Num("elevation", 0) ?? 0) + load.Num("z", 0);
        IEnumerable<Vec2> plan = load.Class switch
        {
            "IfcStructuralPointAction" => [P(load.Attrs["at"])],
            "IfcStructuralCurveAction" => [P(load.Attrs["a"]), P(load.Attrs["b"])],
            _ => (load.Attrs["points"] as System.Text.Json.Nodes.JsonArray ?? []).Select(P),
        };
        return [.. plan.Select(p => new Vec3(p.X, p.Y, z))];
    }

    private static Vec2 P(System.Text.Json.Nodes.JsonNode? n) =>
        n is System.Text.Json.Nodes.JsonArray a && a.Count >= 2 ? new(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0) : default;
}
