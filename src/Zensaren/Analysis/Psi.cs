namespace Zensaren.Analysis;

/// <summary>A variable action's combination factors (EN 1990 Table A1.1): ψ0 with another
/// leading, ψ1 frequent, ψ2 quasi-permanent.</summary>
public sealed record Psi(double Psi0, double Psi1, double Psi2);
