using System.Text.Json.Nodes;
using Zensaren.Model;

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

    private static readonly Dictionary<string, string> ClassCategories = new()
    {
        ["IfcWall"] = "walls", ["IfcWallStandardCase"] = "walls", ["IfcSlab"] = "floors", ["IfcRoof"] = "roofs",
        ["IfcColumn"] = "columns", ["IfcBeam"] = "beams", ["IfcDoor"] = "doors", ["IfcWindow"] = "windows",
        ["IfcStair"] = "stairs", ["IfcRailing"] = "railings", ["IfcFooting"] = "foundations", ["IfcSpace"] = "rooms",
        ["IfcGeographicElement"] = "site", ["IfcEarthworksCut"] = "site", ["IfcPavement"] = "site",
        ["ZensarenRetainingWall"] = "site", ["ZensarenPlanting"] = "site", ["IfcFurniture"] = "furniture",
        ["IfcPipeSegment"] = "pipes", ["IfcDuctSegment"] = "ducts",
    };

    /// <summary>The category a class draws in, or null.</summary>
    public static string? CategoryOf(string? cls) => cls is null ? null : ClassCategories.GetValueOrDefault(cls);

    /// <summary>The categories elements draw in.</summary>
    public static readonly string[] Categories = [.. ClassCategories.Values.Distinct()];

    /// <summary>The roles a line plays in a drawing, each styled on its own.</summary>
    public static readonly string[] Roles = ["cut", "separation", "projection", "hidden", "overhead", "beyond"];

    /// <summary>Sixteen pens at the usual scales, the ISO weights stepping down as the scale grows.</summary>
    public static PenTable DefaultPenTable()
    {
        int[] scales = [10, 20, 50, 100, 200, 500];
        double[] iso = [0.13, 0.18, 0.25, 0.35, 0.5, 0.7, 1.0, 1.4, 2.0];
        var widths = new List<IReadOnlyList<double>>();
        for (int pen = 0; pen < 16; pen++)
            widths.Add([.. scales.Select((_, k) => iso[Math.Min(iso.Length - 1, Math.Max(0, pen - Math.Max(0, k - 2)))])]);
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

    /// <summary>A stored pen table ({scales, widths}), or null where there is none or it does not read.</summary>
    public static PenTable? ReadTable(JsonNode? n)
    {
        if (n is not JsonObject o || o["scales"] is not JsonArray scales || o["widths"] is not JsonArray rows) return null;
        var s = scales.Select(x => Json.Number(x) is { } v ? (int)v : 0).ToList();
        var w = rows.Select(r => (r as JsonArray)?.Select(x => Json.Number(x) ?? 0).ToList() ?? []).ToList();
        return s.Count == 0 || s.Any(x => x <= 0) || w.Count == 0 || w.Any(r => r.Count != s.Count) ? null : new PenTable(s, w);
    }

    public static JsonNode ToJson(PenTable t) => new JsonObject
    {
        ["scales"] = new JsonArray([.. t.Scales]),
        ["widths"] = new JsonArray([.. t.Widths.Select(r => new JsonArray([.. r]))]),
    };

    /// <summary>How lines draw by the styles set: an element's own first, then the view's categories,
    /// then the project's object styles, each a row per category (or element) of specs by role
    /// ({pen, color, pattern}); null where none is set.</summary>
    public static Resolver? For(JsonObject? objectStyles, JsonObject? categories, JsonObject? elements, PenTable? table, double scale,
        IReadOnlyList<LineTypeDef>? lineTypes = null)
    {
        if (objectStyles is null && categories is null && elements is null) return null;
        return (role, cls, element) =>
        {
            var category = CategoryOf(cls);
            var spec = elements?[element]?[role] as JsonObject
                ?? (category is null ? null : categories?[category]?[role] as JsonObject ?? objectStyles?[category]?[role] as JsonObject);
            if (spec is null) return null;
            var width = Json.Number(spec["pen"]) is { } pen ? PenWidth(table ?? DefaultPenTable(), (int)pen, scale) : Json.Number(spec["width"]);
            return new ResolvedLine(width, (string?)spec["color"], (string?)spec["pattern"] is { } pattern ? Dashes.Of(pattern, lineTypes) : null);
        };
    }
}
