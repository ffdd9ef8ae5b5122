namespace Zensaren.Mesh;

/// <summary>One element: its triangles by material, its edges (xyz pairs of segment ends, Z up) and the
/// elements it is made of.</summary>
public sealed class MeshElement(string name, string globalId, string ifcClass, string? type = null)
{
    public string Name { get; } = name;
    public string GlobalId { get; } = globalId;
    public string IfcClass { get; } = ifcClass;
    public string? Type { get; } = type;
    public List<MeshPart> Parts { get; } = [];
    public float[] Edges { get; set; } = [];
    public List<MeshElement>? Children { get; set; }

    /// <summary>The element and all it is made of, parents first.</summary>
    public IEnumerable<MeshElement> Flatten() =>
        (Children ?? []).SelectMany(c => c.Flatten()).Prepend(this);
}
