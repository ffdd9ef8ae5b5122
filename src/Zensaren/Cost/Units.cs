namespace Zensaren.Cost;

/// <summary>The units a price list writes, and what Zensaren measures them by: a basis (volume, area,
/// length, count) that picks the quantity of an element.</summary>
public static class Units
{
    /// <summary>The unit each basis is written in.</summary>
    private static readonly Dictionary<string, string> Written = new()
    {
        ["volume"] = "m3", ["area"] = "m2", ["length"] = "m", ["count"] = "pcs",
    };

    /// <summary>The units, folded (lower case, no dots or blanks), each with its basis.</summary>
    private static readonly Dictionary<string, string> Bases = new()
    {
        ["m3"] = "volume", ["m³"] = "volume", ["mc"] = "volume", ["cum"] = "volume",
        ["m2"] = "area", ["m²"] = "area", ["mp"] = "area", ["sqm"] = "area",
        ["m"] = "length", ["ml"] = "length", ["lm"] = "length",
        ["pcs"] = "count", ["pc"] = "count", ["buc"] = "count", ["bucata"] = "count", ["bucati"] = "count",
        ["nr"] = "count", ["no"] = "count", ["each"] = "count", ["ea"] = "count", ["set"] = "count",
    };

    /// <summary>The unit a basis is written in (pieces when the basis is unknown or missing).</summary>
    public static string UnitOf(string? basis) => basis is not null && Written.TryGetValue(basis, out var u) ? u : "pcs";

    /// <summary>The basis a unit is measured by, or null for a unit Zensaren has no measure for.</summary>
    public static string? BasisOf(string unit) =>
        Bases.GetValueOrDefault(new string(unit.Trim().ToLowerInvariant().Replace("ă", "a").Where(c => c is not ('.' or ' ')).ToArray()));
}
