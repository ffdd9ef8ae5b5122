using System.Globalization;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>How a material with a measure of its own prices the sets made of it: by its basis, and, by
/// area, per thickness (each thickness a line of its own).</summary>
public static class MaterialMeasures
{
    public static (string Basis, IReadOnlyList<QuantitySet> Sets, string? Thickness)? For(Entity? material, IReadOnlyList<QuantitySet> sets)
    {
        if (MaterialMeasure.Of(material) is not string basis) return null;
        var width = sets.SelectMany(s => s.Quantities).FirstOrDefault(q => q.Name == "Width")?.Value;
        var thickness = basis == "area" && width is > 0 ? Math.Round(width.Value * 1000).ToString("0", CultureInfo.InvariantCulture) : null;
        return (basis, sets, thickness);
    }
}
