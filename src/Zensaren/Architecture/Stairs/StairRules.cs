namespace Zensaren.Architecture.Stairs;

/// <summary>One set of stair rules: the bands of riser, tread and step (two risers and a tread), the least
/// width, how many risers a flight may have, the headroom and, for ramps, the slope.</summary>
public sealed record StairRules(string Set, double RiserMin, double RiserMax, double RiserTarget,
    double TreadMin, double TreadMax, double TreadTarget, double StepMin, double StepMax, double MinWidth,
    int MaxRisers, double Headroom, double MaxSlope, int MinRisers)
{
    public static readonly StairRules Residential = new("residential", 0.15, 0.19, 0.175, 0.25, 0.32, 0.28, 0.60, 0.65, 0.90, 18, 2.00, 0, 3);
    public static readonly StairRules Public = new("public", 0.13, 0.17, 0.16, 0.28, 0.35, 0.30, 0.60, 0.66, 1.20, 16, 2.10, 0, 3);
    public static readonly StairRules Entrance = new("entrance", 0.12, 0.16, 0.15, 0.30, 0.40, 0.32, 0.60, 0.70, 1.50, 10, 2.10, 0, 1);
    public static readonly StairRules Ramp = new("ramp", 0.05, 0.15, 0.10, 0.30, 0.60, 0.50, 0.60, 0.80, 1.20, 60, 2.10, 0.08, 1);

    /// <summary>The standard set of that name; the residential one for any other name.</summary>
    public static StairRules Of(string key) =>
        new[] { Residential, Public, Entrance, Ramp }.FirstOrDefault(r => r.Set == key) ?? Residential;
}
