namespace Zensaren.Mesh;

/// <summary>A storey (or the site) and the elements it holds.</summary>
public sealed record MeshGroup(string Name, string GlobalId, string IfcClass, double Elevation)
{
    public List<MeshElement> Elements { get; } = [];
}
