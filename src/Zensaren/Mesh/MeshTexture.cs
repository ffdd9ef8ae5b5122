namespace Zensaren.Mesh;

/// <summary>An image a material maps: its name, its type (image/png or image/jpeg) and its bytes.</summary>
public sealed record MeshTexture(string Name, string Mime, byte[] Bytes);
