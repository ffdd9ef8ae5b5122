namespace Zensaren.Platform;

/// <summary>An element as an imported file gives it: its IFC class, GlobalId, name, the storey it is in, its
/// material and type's names, the prisms its body reads as, and a note where its body could not be read so.</summary>
public sealed record ForeignElement(string IfcClass, string GlobalId, string? Name, string StoreyId, string? Material,
    string? TypeName, IReadOnlyList<ShapePrism> Prisms, string? ShapeNote = null);
