namespace Zensaren.Mesh;

/// <summary>How a material reflects light (metallic-roughness), and what it lets through or gives off.</summary>
public sealed record MaterialLook(double Metalness = 0, double Roughness = 0.9, double NormalStrength = 1,
    double Transmission = 0, double Ior = 1.5, string? Emissive = null, double EmissiveStrength = 1)
{
    /// <summary>A dull, opaque, non-metallic surface.</summary>
    public static MaterialLook Plain { get; } = new();
}
