namespace Zensaren.Mesh;

/// <summary>Triangles of one material: xyz positions and normals (Z up), three indices a triangle,
/// and texture coordinates where the material has a texture.</summary>
public sealed record MeshPart(float[] Positions, float[] Normals, int[] Indices, int Material, float[]? Uvs = null);
