namespace Zensaren.Ifc;

/// <summary>A reference to another instance of a STEP file (#id).</summary>
public readonly record struct StepRef(int Id);
