namespace Zensaren.Geometry;

/// <summary>What a body measures.</summary>
public static class Measure
{
    /// <summary>The box around the solid's vertices, or null for a solid without any.</summary>
    public static (Vec3 Low, Vec3 High)? Bounds(Solid s)
    {
        if (s.Vertices.Length == 0) return null;
        var lo = s.Vertices[0];
        var hi = lo;
        foreach (var v in s.Vertices)
        {
            lo = new(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y), Math.Min(lo.Z, v.Z));
            hi = new(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y), Math.Max(hi.Z, v.Z));
        }
        return (lo, hi);
    }
}
