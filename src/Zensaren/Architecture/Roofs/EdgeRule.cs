namespace Zensaren.Architecture.Roofs;

/// <summary>The rule on one roof edge: eave or gable, the pitch (degrees) its plane rises at, and how far it overhangs.</summary>
public sealed record EdgeRule(EdgeKind Kind, double Pitch, double Overhang);
