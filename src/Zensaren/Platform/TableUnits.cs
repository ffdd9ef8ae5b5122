using System.Globalization;
using System.Text.RegularExpressions;

namespace Zensaren.Platform;

/// <summary>The numbers and units a table's cells and headings carry.</summary>
public static partial class TableUnits
{
    private static readonly Dictionary<string, TableUnit[]> Groups = new()
    {
        ["length"] = [new("m", 1), new("cm", 0.01), new("mm", 0.001), new("dm", 0.1), new("ft", 0.3048), new("in", 0.0254)],
        ["force"] = [new("kN", 1), new("N", 0.001), new("daN", 0.01), new("kgf", 0.00980665), new("tf", 9.80665), new("t", 9.80665), new("kip", 4.4482216)],
        ["lineLoad"] = [new("kN/m", 1), new("N/m", 0.001), new("daN/m", 0.01), new("kgf/m", 0.00980665), new("tf/m", 9.80665), new("kN/ml", 1), new("klf", 14.5939029)],
        ["areaLoad"] = [new("kN/m2", 1), new("kPa", 1), new("N/m2", 0.001), new("Pa", 0.001), new("daN/m2", 0.01), new("kgf/m2", 0.00980665), new("tf/m2", 9.80665), new("psf", 0.04788026)],
    };

    // A unit as written, squared metres spelt either way, case and spaces aside.
    private static string Key(string unit) => unit.Trim().Replace(" ", "").Replace("²", "2").Replace("^2", "2").Replace("·", "").ToLowerInvariant();

    /// <summary>The unit's group (length, force, lineLoad, areaLoad) and its definition, or null for one not known.</summary>
    public static (string Group, TableUnit Def)? Find(string unit)
    {
        var k = Key(unit);
        foreach (var (group, defs) in Groups)
            // "t" and "T" differ only by case: a tonne and nothing else.
            if (defs.FirstOrDefault(d => Key(d.Name) == k) is { } def) return (group, def);
        return null;
    }

    /// <summary>What one of the unit is in the engine's unit of that kind; no unit, or one of another kind, is 1.</summary>
    public static double Factor(string kind, string? unit) =>
        unit is not null && Find(unit) is { } u && u.Group == kind ? u.Def.Factor : 1;

    /// <summary>A number as a cell writes it: a decimal point or comma, spaces between thousands.</summary>
    public static double? Parse(string text)
    {
        var t = text.Trim().Replace(" ", "").Replace("\u00a0", "");
        if (t.Count(c => c == ',') == 1 && !t.Contains('.')) t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
    }

    /// <summary>A cell's number and the unit written after it ("12 kN", "1,2kN/m²"), or null when it starts with no number.</summary>
    public static (double Value, string? Unit)? Split(string text)
    {
        var m = NumberThenUnit().Match(text.Trim());
        if (!m.Success || Parse(m.Groups[1].Value) is not { } v) return null;
        var unit = m.Groups[2].Value.Trim();
        return (v, unit.Length > 0 ? unit : null);
    }

    [GeneratedRegex(@"^([-+]?[\d\s\u00a0]*[.,]?\d+(?:[eE][-+]?\d+)?)\s*(.*)$")]
    private static partial Regex NumberThenUnit();
}
