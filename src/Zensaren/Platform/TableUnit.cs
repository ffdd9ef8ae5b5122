namespace Zensaren.Platform;

/// <summary>A unit a table may write a value in, and what one of it is in the engine's unit (m, kN, kN/m, kN/m²).</summary>
public sealed record TableUnit(string Name, double Factor);
