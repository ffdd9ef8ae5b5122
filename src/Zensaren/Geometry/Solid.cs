namespace Zensaren.Geometry;

/// <summary>A closed body as its boundary: vertices and the planar faces between them, each face
/// an outer loop of vertex indices, counter-clockwise seen from outside, with its holes.
/// The tag names what made it.</summary>
public sealed record Solid(Vec3[] Vertices, Face[] Faces, string Tag);

/// <summary>One planar face of a solid, with the unit normal it looks along.</summary>
public sealed record Face(int[] Outer, int[][] Holes, Vec3 Normal)
{
    /// <summary>A face whose normal is worked out from its outer loop.</summary>
    public static Face Of(Vec3[] vertices, int[] outer, int[][]? holes = null) =>
        new(outer, holes ?? [], FaceTriangles.Normal(vertices, outer));
}
