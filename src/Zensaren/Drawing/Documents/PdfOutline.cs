namespace Zensaren.Drawing.Documents;

/// <summary>A bookmark: its title, the page it opens (from 0), its depth (1 is top level) and where on the
/// page it points, in mm from the top.</summary>
public sealed record PdfOutline(string Title, int Page, int Level, double Y);
