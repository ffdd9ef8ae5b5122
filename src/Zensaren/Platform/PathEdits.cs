using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>Edits along an element's path: where a point falls along it.</summary>
public static class PathEdits
{
    /// <summary>The station of the point along the path (metres from its start), taken square to it and held
    /// within its ends.</summary>
    public static double Along(PathCurve path, Vec2 p)
    {
        if (!path.IsArc)
            return path.Chord < 1e-12 ? 0 : Math.Clamp(Vec2.Dot(p - path.A, (path.B - path.A).Normalized()), 0, path.Chord);
        // On an arc, the angle from its start about the centre, in the sense it turns.
        var c = path.Centre;
        double Angle(Vec2 q) => Math.Atan2(q.Y - c.Y, q.X - c.X);
        var sense = path.Rise < 0 ? 1 : -1;
        var turned = sense * (Angle(p) - Angle(path.A));
        turned = (turned % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        // Past the end, the nearer end holds it.
        if (turned > path.Sweep) turned = turned - path.Sweep < 2 * Math.PI - turned ? path.Sweep : 0;
        return turned * path.Radius;
    }
}
