namespace Zensaren.Geometry;

/// <summary>Vector sums over a polygon in space.</summary>
public static class VecMath
{
    /// <summary>Newell's normal of a polygon: its direction is the polygon's facing, its length
    /// the polygon's area.</summary>
    public static Vec3 NewellNormal(IReadOnlyList<Vec3> points)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new Vec3(x, y, z) * 0.5;
    }
}
