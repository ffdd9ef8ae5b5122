namespace Zensaren.Platform;

/// <summary>What an element class is to the user: its label, the fields its properties panel
/// shows, its colour, and its group (element, type, resource, ...).</summary>
public sealed record ClassDescriptor(string Class, string Label, IReadOnlyList<FieldDescriptor> Fields,
    string? Color = null, string? Group = null);
