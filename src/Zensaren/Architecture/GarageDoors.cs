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
        // Two tracks up the jambs and two back under the ceiling, each as long as the door is high.
        yield return ("TrackLength", 4 * spec.Height, "LENGTH");
    }
}
