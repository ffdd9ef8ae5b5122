using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Where a run passes through a wall of its storey it gets a sleeve: a short tube a size wider,
/// through the wall's thickness.</summary>
public static class Sleeves
{
    public sealed record Sleeve(Vec3 A, Vec3 B, double Diameter, string WallId);

    public static IEnumerable<Sleeve> Of(IModelView m, Entity run, Runs.Setting s, List<Vec3> line)
    {
        var storey = Spatial.StoreyOf(m, run.Id);
        foreach (var wall in m.OfClass("IfcWall"))
        {
            if (wall.Attrs["start"] is null || wall.Attrs["end"] is null || Spatial.StoreyOf(m, wall.Id)?.Id != storey?.Id) continue;
            Vec2 p = Args.PointOf(wall.Attrs["start"]), q = Args.PointOf(wall.Attrs["end"]), axis = q - p;
            double half = wall.Num("thickness", 0.2) / 2, z0 = Spatial.Elevation(m, wall), z1 = z0 + wall.Num("height", 2.7);
            if (axis.Length < 1e-9) continue;
            for (int i = 1; i < line.Count; i++)
            {
                Vec3 a = line[i - 1], b = line[i];
                Vec2 leg = b.Xy - a.Xy;
                double den = Vec2.Cross(leg, axis);
                if (Math.Abs(den) < 1e-12) continue;
                double t = Vec2.Cross(p - a.Xy, axis) / den, u = Vec2.Cross(p - a.Xy, leg) / den;
                if (t < 0 || t > 1 || u < 0 || u > 1) continue;
                Vec3 at = a + (b - a) * t;
                if (at.Z < z0 || at.Z > z1) continue;
                // Half the thickness across the wall is this much along the leg.
                double sin = Math.Abs(den) / (leg.Length * axis.Length);
                Vec3 along = (b - a).Normalized() * (half / Math.Max(sin, 1e-3));
                yield return new Sleeve(at - along, at + along, s.Size + 0.02, wall.Id);
            }
        }
    }
}
