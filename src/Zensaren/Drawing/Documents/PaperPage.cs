using Zensaren.Drawing.Views;

namespace Zensaren.Drawing.Documents;

/// <summary>One sheet of paper: its width and height in mm, the pens drawn on it (y runs down from the top
/// edge) and the line cap its strokes end with ("square", else round).</summary>
public sealed record PaperPage(double W, double H, IReadOnlyList<Pen> Pens, string LineCap = "round");
