namespace Zensaren.Mesh;

/// <summary>A material of the scene: its colour (sRGB, 0 to 1) and opacity, its category, its maps and
/// its look.</summary>
public sealed record MeshMaterial(string Name, float R, float G, float B, float Alpha = 1, string? Category = null)
{
    public MeshTexture? Texture { get; init; }
    public MeshTexture? NormalMap { get; init; }
    public MaterialLook Pbr { get; init; } = MaterialLook.Plain;

    /// <summary>Its images by kind: the colour map, then the normal map.</summary>
    public IEnumerable<(string Kind, MeshTexture Texture)> Maps()
    {
        if (Texture is not null) yield return ("color", Texture);
        if (NormalMap is not null) yield return ("normal", NormalMap);
    }
}
