using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>A stair as its type and its own attributes build it: the risers that its height takes under
/// its rules (or as many as it is given), placed at its foot (<c>x</c>, <c>y</c>) climbing at its
/// <c>angle</c>; its railings; the hole it needs in a floor.</summary>
public static class StairBuilder
{
    /// <summary>Where a stair stands: its foot, the way it climbs, and the level of its foot.</summary>
    public sealed record Place(Vec2 Origin, Vec2 Dir, double Z0)
    {
        public Vec2 World(Vec2 local) => Origin + Dir * local.X + Dir.Perp * local.Y;
    }

    /// <summary>How many risers a height takes: as near the target riser as may be, none above the most.</summary>
    public static int RisersFor(double height, StairRules rules)
    {
        int n = Math.Max(1, (int)Math.Round(height / rules.RiserTarget));
        return height / n > rules.RiserMax + 1e-9 ? (int)Math.Ceiling(height / rules.RiserMax - 1e-9) : n;
    }

    public static (Resolved Stair, Place Place, StairSpec Spec)? Resolve(IModelView m, Entity stair)
    {
        var spec = StairSpec.From(m.RelatingOf(stair.Id, "IfcRelDefinesByType")?.Attrs["spec"]);
        double height = stair.Num("height");
        if (spec is null || !(height > 0)) return null;
        int risers = stair.NumOrNull("risers") is { } given ? (int)given : RisersFor(height, spec.Rules);
        if (risers < 1) return null;
        var r = new Resolved(spec, [new Flight(new Vec2(0, 0), new Vec2(1, 0), new Vec2(0, 1), risers, 0)],
            spec.Width, spec.Tread ?? spec.Rules.TreadTarget, height / risers, risers);
        double angle = stair.Num("angle") * Math.PI / 180;
        var place = new Place(new Vec2(stair.Num("x"), stair.Num("y")), new Vec2(Math.Cos(angle), Math.Sin(angle)),
            Spatial.Elevation(m, stair) + stair.Num("baseOffset"));
        return (r, place, spec);
    }

    public static string RailingId(string stairId, string side) => $"{stairId}:railing:{side}";

    /// <summary>A railing's runs along a side (<c>left</c>, <c>right</c>) of the stair, where its
    /// <c>railings</c> has one (<c>both</c> or the side): plan points with their levels up the flight.</summary>
    public static List<List<(Vec2 At, double Z)>> RailingLines(IModelView m, Entity stair, string side)
    {
        if (stair.Str("railings") is not { } has || has != "both" && has != side || Resolve(m, stair) is not (var r, var place, _))
            return [];
        return [.. r.Flights.Select(f =>
        {
            var y = f.Left * ((side == "left" ? 1 : -1) * (r.WidthOf(f) / 2 - 0.05));
            return new List<(Vec2, double)>
            {
                (place.World(f.Start + y), place.Z0 + f.Z0),
                (place.World(f.Start + f.Dir * (f.Risers * r.Tread) + y), place.Z0 + f.Z0 + f.Risers * r.RiserHeight),
            };
        })];
    }

    /// <summary>The hole a stair needs in a floor: its flights' outline in plan.</summary>
    public static IReadOnlyList<Vec2>? OpeningContour(IModelView m, Entity stair) =>
        Resolve(m, stair) is (var r, var place, _) ? [.. r.Outline(r.Flights[0]).Select(place.World)] : null;
}
