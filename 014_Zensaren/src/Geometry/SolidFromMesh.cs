namespace Zensaren.Geometry;

/// <summary>A solid from a closed triangle mesh.</summary>
public static class SolidFromMesh
{
    /// <summary>The mesh as a solid of triangular faces; null when it has no face or an index
    /// outside its points. Triangles with no area are left out.</summary>
    public static Solid? Build(List<Vec3> pts, List<(int A, int B, int C)> tris, string name)
    {
        var faces = new List<Face>();
        foreach (var (a, b, c) in tris)
        {
            if (a < 0 || b < 0 || c < 0 || a >= pts.Count || b >= pts.Count || c >= pts.Count) return null;
            if (Vec3.Cross(pts[b] - pts[a], pts[c] - pts[a]).Length < 1e-12) continue;
            faces.Add(new Face([a, b, c], []));
        }
        return faces.Count == 0 ? null : new Solid([.. pts], [.. faces], name);
    }
}
