namespace Zensaren.Ifc;

/// <summary>An enumeration value of a STEP file (.VALUE.), without its dots; booleans are T and F.</summary>
public sealed record StepEnum(string Value);
