namespace Zensaren.Platform;

/// <summary>A column a table target reads: its key, its heading, what it holds (text, a length, a
/// load), whether a table must have it, the other headings it goes by, and what it says.</summary>
public sealed record TableColumn(string Key, string Label, string Kind, bool Required = false, string[]? Aliases = null, string? Description = null);
