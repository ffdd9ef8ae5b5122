namespace Zensaren.Ifc;

/// <summary>A stair flight's counts and sizes, as IfcStairFlight carries them.</summary>
public sealed record StairFlightNumbers(int? Risers, int? Treads, double? RiserHeight, double? TreadLength);
