namespace Zensaren.Geometry;

/// <summary>Vector sums over polygons in space.</summary>
public static class VecMath
{
    /// <summary>The polygon's normal by Newell's sums, as long as the polygon's area.</summary>
    public static Vec3 NewellNormal(IReadOnlyList<Vec3> ring)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            Vec3 a = ring[i], b = ring[(i + 1) % ring.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new Vec3(x, y, z) * 0.5;
    }
}
