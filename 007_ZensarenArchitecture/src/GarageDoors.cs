namespace Zensaren.Architecture;

/// <summary>Sectional garage doors: panels of about half a metre stacked up the opening.</summary>
public static class GarageDoors
{
    public const double PanelHeight = 0.5;

    public static bool Of(JoinerySpec spec) => spec.Kind == "garage";

    public static IEnumerable<(string Name, double Value, string Unit)> Quantities(JoinerySpec spec)
    {
        int panels = Math.Max(1, (int)Math.Ceiling(spec.Height / PanelHeight - 1e-9));
        yield return ("PanelCount", panels, "COUNT");
        yield return ("PanelArea", spec.Width * spec.Height, "AREA");
        yield return ("TrackLength", 2 * (spec.Height + spec.Height), "LENGTH");
    }
}
