namespace Zensaren.Drawing;

/// <summary>The step areas are rounded to, in square metres.</summary>
public static class AreaRounding
{
    public const double Default = 0.01;

    /// <summary>The standard's step: a positive number, else the default.</summary>
    public static double Read(double? step) => step is > 0 and var s && double.IsFinite(s) ? s : Default;
}
