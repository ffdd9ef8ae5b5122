using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Ditches: earthworks cuts of the TRENCH kind that follow a line ("path") through a terrain,
/// with a bottom width, a depth under the ground and side slopes of 1 down to n across.</summary>
public static class Ditches
{
    public static bool Is(Entity e) => e.Class == "IfcEarthworksCut" && e.PredefinedType == "TRENCH";

    public static JsonObject Attrs(IReadOnlyList<Vec2> line, double depth, double bottomWidth, double slope)
    {
        if (!(depth > 0) || !(bottomWidth > 0) || slope < 0) throw new CommandException("A ditch has a depth and a bottom width above zero, and a slope of 0 or more.");
        return new JsonObject { ["path"] = Terrains.ContourJson(line), ["depth"] = depth, ["bottomWidth"] = bottomWidth, ["slope"] = slope };
    }

    /// <summary>What the ditch takes out of the terrain: one trough a straight piece, its bottom
    /// the depth under the ground at each end, its sides reaching a metre over the ground.</summary>
    public static List<Solid> Cutters(Entity d, Terrain t, IModelView m)
    {
        var line = PointLists.Xy(d.Attrs["path"]);
        double depth = d.NumOrNull("depth") ?? 0.5, half = (d.NumOrNull("bottomWidth") ?? 0.4) / 2, n = d.NumOrNull("slope") ?? 1;
        const double over = 1;
        var section = new List<(double, double)>
        {
            (-half, -depth), (half, -depth), (half + n * (depth + over), over), (-half - n * (depth + over), over),
        };
        var cutters = new List<Solid>();
        for (int i = 0; i + 1 < line.Count; i++)
        {
            double za = t.ElevationAt(line[i].X, line[i].Y) ?? 0, zb = t.ElevationAt(line[i + 1].X, line[i + 1].Y) ?? 0;
            if (SiteGround.Sweep(line[i], line[i + 1], section, za, zb, "ditch") is { } s) cutters.Add(s);
        }
        return cutters;
    }

    /// <summary>The ditch in plan: its centre line, and the edges of its bottom.</summary>
    public static IEnumerable<PlanItem> Plan(Entity d)
    {
        var line = PointLists.Xy(d.Attrs["path"]);
        if (line.Count < 2) yield break;
        yield return new PlanItem("ditch", false, line);
        double half = (d.NumOrNull("bottomWidth") ?? 0.4) / 2;
        foreach (double side in new[] { half, -half })
            yield return new PlanItem("ditchBottom", false, Offset(line, side));
    }

    // The line moved sideways (left positive), each corner on the bisector of its two pieces.
    internal static List<Vec2> Offset(IReadOnlyList<Vec2> line, double by)
    {
        var result = new List<Vec2>();
        for (int i = 0; i < line.Count; i++)
        {
            Vec2 before = i > 0 ? (line[i] - line[i - 1]).Normalized() : (line[1] - line[0]).Normalized();
            Vec2 after = i + 1 < line.Count ? (line[i + 1] - line[i]).Normalized() : before;
            Vec2 mid = (before + after).Normalized();
            double cos = Vec2.Dot(mid, after);
            result.Add(line[i] + mid.Perp * (by / Math.Max(cos, 0.2)));
        }
        return result;
    }
}
