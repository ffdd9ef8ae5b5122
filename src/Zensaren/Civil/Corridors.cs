using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// <summary>Corridors: paths laid out as roads (template "road"), their centre line a chain of stations.</summary>
public static class Corridors
{
    public static bool Is(Entity e) => e.Class == "IfcPavement" && e.Str("template") == "road";

    public static Chain ChainOf(Entity e) => new(PointLists.Xy(e.Attrs["path"]), CorridorSpec.Of(e).StationStart);
}

/// <summary>What a road's template sets that its centre line reads: the station its start stands at.</summary>
public sealed record CorridorSpec(double StationStart)
{
    public static CorridorSpec Of(Entity e) => new(e.NumOrNull("stationStart") ?? 0);
}

/// <summary>A centre line measured in stations: its points, its length, and the point and direction
/// at a station (the first station is Start).</summary>
public sealed class Chain(IReadOnlyList<Vec2> path, double start)
{
    public IReadOnlyList<Vec2> Path { get; } = path;
    public double Start { get; } = start;
    public double Length { get; } = Enumerable.Range(0, Math.Max(0, path.Count - 1)).Sum(i => (path[i + 1] - path[i]).Length);

    private (int I, double T) Locate(double station)
    {
        double s = Math.Clamp(station - Start, 0, Length);
        for (int i = 0; i + 1 < Path.Count; i++)
        {
            double l = (Path[i + 1] - Path[i]).Length;
            if (s <= l || i + 2 == Path.Count) return (i, l > 0 ? Math.Min(1, s / l) : 0);
            s -= l;
        }
        return (0, 0);
    }

    public Vec2 PointAt(double station)
    {
        if (Path.Count < 2) return Path.Count == 1 ? Path[0] : default;
        var (i, t) = Locate(station);
        return Path[i] + (Path[i + 1] - Path[i]) * t;
    }

    public Vec2 DirectionAt(double station)
    {
        if (Path.Count < 2) return new Vec2(1, 0);
        var (i, _) = Locate(station);
        return (Path[i + 1] - Path[i]).Normalized();
    }

    /// <summary>The centre line's points; a straight chain has no points between its corners to add, whatever the tolerance.</summary>
    public List<Vec2> Axis(double tol) => [.. Polyline2.Dedupe(Path, false)];
}
