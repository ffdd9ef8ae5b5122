using System.Globalization;

namespace Zensaren.Mesh;

/// <summary>A model as the mesh writers take it: its materials, its storeys (each a group of elements,
/// in the building's order), its point clouds, and the offset of its origin on the map.</summary>
public sealed class MeshScene
{
    public string Project { get; init; } = "Project";
    public string Building { get; init; } = "Building";
    public MeshOffset RootOffset { get; init; }
    public List<MeshMaterial> Materials { get; } = [];
    public List<MeshGroup> Groups { get; } = [];
    public List<MeshCloud> Clouds { get; } = [];

    /// <summary>A #rrggbb colour's channels, from 0 to 1 (sRGB); black where it is not one.</summary>
    public static (float R, float G, float B) Rgb(string hex)
    {
        var s = hex.Trim().TrimStart('#');
        if (s.Length == 3) s = string.Concat(s.Select(c => $"{c}{c}"));
        if (s.Length < 6 || !int.TryParse(s.AsSpan(0, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return (0, 0, 0);
        return ((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
    }
}
