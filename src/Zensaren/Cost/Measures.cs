using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>What an article measures on an element: its basis, and the quantity of that basis that the
/// element's quantity sets hold.</summary>
public static class Measures
{
    /// <summary>The quantity kind each basis reads, and the quantity names it prefers, net first.</summary>
    private static readonly Dictionary<string, (string Kind, string[] Names)> Kinds = new()
    {
        ["volume"] = ("VOLUME", ["NetVolume", "GrossVolume", "Volume"]),
        ["area"] = ("AREA", ["NetArea", "NetSideArea", "GrossArea", "GrossSideArea", "Area"]),
        ["length"] = ("LENGTH", ["Length", "Perimeter"]),
        ["count"] = ("COUNT", ["Count"]),
    };

    /// <summary>Lengths that are no extent of the work (a layer's thickness, a height, a level).</summary>
    private static bool Extent(Quantity q) => q.Name is not ("Width" or "Height" or "Depth") && !q.Name.EndsWith("Elevation", StringComparison.Ordinal);

    /// <summary>The article's own basis, else the one its price row's unit says, else a count.</summary>
    public static string BasisFor(ArticleRef a, PriceRow? row) =>
        a.Basis != "auto" && Kinds.ContainsKey(a.Basis) ? a.Basis
        : row is not null && Units.BasisOf(row.Unit) is { } b ? b : "count";

    /// <summary>The quantity of the basis over the sets: each set's preferred quantity of that kind,
    /// summed; a count with no count quantity is the element itself, once. Null when no set holds one.</summary>
    public static double? Quantity(IReadOnlyList<QuantitySet> sets, string basis, ArticleRef a, PriceRow? row)
    {
        if (!Kinds.TryGetValue(basis, out var k)) return null;
        double? sum = null;
        foreach (var set in sets)
        {
            var q = k.Names.Select(n => set.Quantities.FirstOrDefault(x => x.Name == n)).FirstOrDefault(x => x is not null)
                ?? set.Quantities.FirstOrDefault(x => x.Kind == k.Kind && (basis != "length" || Extent(x)));
            if (q is not null) sum = (sum ?? 0) + q.Value;
        }
        return sum ?? (basis == "count" && sets.Count > 0 ? 1 : null);
    }
}
