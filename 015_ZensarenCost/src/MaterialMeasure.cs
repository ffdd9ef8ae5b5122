using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>The measure a material is priced by, where it carries one (its `measure` attribute:
/// volume, area, length or count).</summary>
public static class MaterialMeasure
{
    private static readonly string[] Bases = ["volume", "area", "length", "count"];

    /// <summary>The material's measure, or null when it carries none.</summary>
    public static object? Of(Entity? material) =>
        material?.Str("measure") is { } basis && Bases.Contains(basis) ? basis : null;
}
