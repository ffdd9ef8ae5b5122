/*
 * Looks up a material's properties by key, matching case-insensitively, and keeps its category.
 */
namespace Zensaren.Platform.Analysis;

/// <summary>A material's properties by their "Pset.Name" keys, and its category.</summary>
public sealed class MaterialFieldSet(IReadOnlyList<MaterialParam> parameters, string category)
{
    public string Category { get; } = category;

    /// <summary>
    /// Tries "Pset.Name" first, then a property with no Pset by name alone; for duplicates the
    /// earliest one wins.
    /// </summary>
    public MaterialParam? Param(string key) =>
        parameters.FirstOrDefault(p => string.Equals(p.Pset + "." + p.Name, key, StringComparison.OrdinalIgnoreCase))
        ?? parameters.FirstOrDefault(p => p.Pset.Length == 0 && string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
}
