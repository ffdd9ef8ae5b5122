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

    /// <summary>The enclosed volume, by the divergence theorem over the faces (holes subtract).</summary>
    public static double Volume(Solid s)
    {
        double v = 0;
        foreach (var f in s.Faces)
        {
            v += LoopVolume(s.Vertices, f.Outer);
            foreach (var h in f.Holes) v += LoopVolume(s.Vertices, h);
        }
        return Math.Abs(v);
    }

    /// <summary>The solid's faces as triangles of vertex indices.</summary>
    public static IEnumerable<(int A, int B, int C)> Triangles(Solid s) => s.Faces.SelectMany(f => FaceTriangles.Of(s.Vertices, f));

    // A planar loop's share: the signed volume of the tetrahedra from the origin over its fan.
    private static double LoopVolume(Vec3[] v, int[] loop)
    {
        double sum = 0;
        for (int k = 1; k + 1 < loop.Length; k++)
            sum += Vec3.Dot(v[loop[0]], Vec3.Cross(v[loop[k]], v[loop[k + 1]])) / 6;
        return sum;
    }
}
