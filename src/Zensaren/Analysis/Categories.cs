namespace Zensaren.Analysis;

/// <summary>The categories of use and the climatic actions, with their ψ by EN 1990 Table A1.1
/// (the recommended values; snow for sites up to 1000 m).</summary>
public static class Categories
{
    private static readonly Dictionary<string, Psi> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = new(0.7, 0.5, 0.3), ["B"] = new(0.7, 0.5, 0.3), ["C"] = new(0.7, 0.7, 0.6), ["D"] = new(0.7, 0.7, 0.6),
        ["E"] = new(1.0, 0.9, 0.8), ["F"] = new(0.7, 0.7, 0.6), ["G"] = new(0.7, 0.5, 0.3), ["H"] = new(0, 0, 0),
        ["snow"] = new(0.5, 0.2, 0), ["wind"] = new(0.6, 0.2, 0), ["temperature"] = new(0.6, 0.5, 0),
    };

    /// <summary>Category A's, which a variable without a category takes.</summary>
    public static readonly Psi Default = Table["A"];

    /// <summary>The category's ψ, or null for a category the table does not know.</summary>
    public static Psi? TableOf(string? category) => category is not null && Table.TryGetValue(category, out var psi) ? psi : null;
}
