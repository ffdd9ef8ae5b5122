namespace Zensaren.Alignments;

/// <summary>One alignment read from an IFC file: its IFCALIGNMENT's id and name, and its layouts.</summary>
public sealed record IfcAlignmentRead(int Id, string? Name, Alignment Alignment);
