namespace Zensaren.Mesh;

/// <summary>A point cloud: xyz positions (Z up) and an rgb byte triple a point.</summary>
public sealed record MeshCloud(string Name, float[] Positions, byte[] Colors);
