namespace Zensaren.Drawing;

/// <summary>The built-in line types, the categories elements draw in, and the pen table that turns
/// pen numbers into weights by scale.</summary>
public static class LineStyles
{
    /// <summary>The weight of a line by its role (cut, seen, hidden, ...), class and element.</summary>
    public delegate ResolvedLine? Resolver(string role, string cls, string element);

    /// <summary>Pen weights in paper mm: a row per pen, a column per scale.</summary>
    public sealed record PenTable(IReadOnlyList<int> Scales, IReadOnlyList<IReadOnlyList<double>> Widths);

    private static readonly Dictionary<string, double[]?> Catalogue = new(StringComparer.OrdinalIgnoreCase)
    {
        ["continuous"] = null, ["dashed"] = [3, 1.5], ["dotted"] = [0.1, 1], ["dashdot"] = [6, 1.5, 0.1, 1.5],
        ["center"] = [8, 2, 2, 2], ["hidden"] = [1.5, 1], ["phantom"] = [8, 2, 2, 2, 2, 2], ["border"] = [6, 2, 6, 2, 0.1, 2],
    };

    /// <summary>The names of the built-in catalogue.</summary>
    public static readonly string[] Patterns = [.. Catalogue.Keys];

    public static double[]? DashOf(string lineType) => Catalogue.GetValueOrDefault(lineType);

    private static readonly Dictionary<string, string> Categories = new()
    {
        ["IfcWall"] = "walls", ["IfcWallStandardCase"] = "walls", ["IfcSlab"] = "floors", ["IfcRoof"] = "roofs",
        ["IfcColumn"] = "columns", ["IfcBeam"] = "beams", ["IfcDoor"] = "doors", ["IfcWindow"] = "windows",
        ["IfcStair"] = "stairs", ["IfcRailing"] = "railings", ["IfcFooting"] = "foundations", ["IfcSpace"] = "rooms",
        ["IfcGeographicElement"] = "site", ["IfcEarthworksCut"] = "site", ["IfcPavement"] = "site",
        ["ZensarenRetainingWall"] = "site", ["ZensarenPlanting"] = "site", ["IfcFurniture"] = "furniture",
        ["IfcPipeSegment"] = "pipes", ["IfcDuctSegment"] = "ducts",
    };

    /// <summary>The category a class draws in, or null.</summary>
    public static string? CategoryOf(string? cls) => cls is null ? null : Categories.GetValueOrDefault(cls);

    /// <summary>Seven pens at the usual scales, the ISO weights stepping down as the scale grows.</summary>
    public static PenTable DefaultPenTable()
    {
        int[] scales = [10, 20, 50, 100, 200, 500];
        double[] iso = [0.13, 0.18, 0.25, 0.35, 0.5, 0.7, 1.0];
        var widths = new List<IReadOnlyList<double>>();
        for (int pen = 0; pen < iso.Length; pen++)
            widths.Add([.. scales.Select((_, k) => iso[Math.Max(0, pen - Math.Max(0, k - 2))])]);
        return new PenTable(scales, widths);
    }

    /// <summary>A pen's weight at a scale: the column of the nearest scale at or above it (else the last).</summary>
    public static double PenWidth(PenTable t, int pen, double scale)
    {
        var row = t.Widths[Math.Clamp(pen - 1, 0, t.Widths.Count - 1)];
        int col = 0;
        while (col < t.Scales.Count - 1 && t.Scales[col] < scale) col++;
        return row[Math.Min(col, row.Count - 1)];
    }
}
