namespace Zensaren.Cost;

/// <summary>A resource of a line's article: its kind, code, name and unit, its consumption per unit of
/// the article and its price in the estimate's currency.</summary>
public sealed record LineResource(string Kind, string Code, string Name, string Unit, double Consumption, double Price, string? Trade);
