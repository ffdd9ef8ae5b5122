namespace Zensaren.Architecture;

/// <summary>One zone of a wall's core in height: the zone, and its bottom and top above the wall's base.</summary>
public sealed record ZoneBand(WallZones.Zone Zone, double Z0, double Z1);
