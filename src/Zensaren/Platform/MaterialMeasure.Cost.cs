using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The measure a material is priced by, where it carries one.</summary>
public static partial class MaterialMeasure
{
    private static readonly string[] Bases = ["volume", "area", "length", "count"];

    /// <summary>The material's own `measure` (volume, area, length or count), or null when it carries
    /// none.</summary>
    public static object? Of(Entity? material) =>
        material?.Str("measure") is { } basis && Bases.Contains(basis) ? basis : null;
}
