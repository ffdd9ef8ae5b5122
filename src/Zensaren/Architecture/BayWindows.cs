namespace Zensaren.Architecture;

/// <summary>Bay windows: a window that projects from the wall, glazed on its front and its two sides.</summary>
public static class BayWindows
{
    public static bool Projecting(JoinerySpec spec) => spec.Kind == "bay" && spec.Projection > 1e-6;

    /// <summary>The bay laid out flat: its front and its two sides.</summary>
    public static (double Width, double Height) Developed(JoinerySpec spec) => (spec.Width + 2 * spec.Projection, spec.Height);
}
