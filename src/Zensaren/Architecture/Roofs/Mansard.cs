namespace Zensaren.Architecture.Roofs;

/// <summary>A mansard's break: the pitch (degrees) above it and the height it lies at over the plates.</summary>
public sealed record Mansard(double UpperPitch, double Height);
