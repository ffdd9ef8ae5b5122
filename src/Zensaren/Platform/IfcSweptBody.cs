namespace Zensaren.Platform;

/// <summary>An element's body as IFC writes it swept: the sweep, the planes that clip it, the openings swept
/// out of it, and the parts that stand as elements of their own under an assembly of that name.</summary>
public sealed record IfcSweptBody(IfcSweep Body, IReadOnlyList<IfcClip> Clips, IReadOnlyList<IfcSweep> Openings)
{
    public IReadOnlyList<IfcSweptPart> Parts { get; init; } = [];
    public string? Assembly { get; init; }
}

/// <summary>One part of a swept body: its IFC class, predefined and object type, key, name and sweeps.</summary>
public sealed record IfcSweptPart(string Class, string Predefined, string? ObjectType, string Key, string Name, IReadOnlyList<IfcSweep> Items);
