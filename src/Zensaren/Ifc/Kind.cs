namespace Zensaren.Ifc;

/// <summary>What an element is exported as: its IFC class, its predefined type ("" where the class has none)
/// and the object type that a USERDEFINED one names.</summary>
public sealed record Kind(string Class, string Predefined, string? ObjectType);
