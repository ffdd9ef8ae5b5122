namespace Zensaren.Geometry;

/// <summary>A solid from a closed triangle mesh.</summary>
public static class SolidFromMesh
{
    /// <summary>The mesh as a solid of triangular faces; null when it has no face or an index
    /// outside its points. Triangles with no area are left out.</summary>
    public static Solid? Build(List<Vec3> pts, List<(int A, int B, int C)> tris, string name)
    {
        Vec3[] v = [.. pts];
        var faces = new List<Face>();
        foreach (var (a, b, c) in tris)
        {
            if (a < 0 || b < 0 || c < 0 || a >= v.Length || b >= v.Length || c >= v.Length) return null;
            if (Vec3.Cross(v[b] - v[a], v[c] - v[a]).Length < 1e-12) continue;
            faces.Add(Face.Of(v, [a, b, c]));
        }
        return faces.Count == 0 ? null : new Solid(v, [.. faces], name);
    }
}
