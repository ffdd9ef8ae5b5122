namespace Zensaren.Cost;

/// <summary>Elements nothing priced, by their type (or class): its name and the elements' ids.</summary>
public sealed record Unpriced(string? Type, string Class, string Name, int Count, IReadOnlyList<string> Ids);
