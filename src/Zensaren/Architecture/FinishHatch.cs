namespace Zensaren.Architecture;

/// <summary>How a floor or ceiling finish is hatched on plan: <c>material</c> (from its layers), <c>own</c>
/// (its pattern) or <c>none</c>; the pattern's scale, angle and colour.</summary>
public sealed record FinishHatch(string Mode, string? Pattern, double Scale, double Angle, string? Color = null);
