namespace Zensaren.Architecture;

/// <summary>Joinery whose opening is no plain rectangle in the wall's line.</summary>
public static class JoineryShapes
{
    /// <summary>Whether the joinery leaves no straight reveal: a bay window stands out of the wall's line.</summary>
    public static bool Shaped(JoinerySpec spec) => BayWindows.Projecting(spec);
}
