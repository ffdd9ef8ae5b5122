namespace Zensaren.Platform;

/// <summary>A named set of an element's quantities, as IFC's Qto sets; a key and a label tell one
/// part's set from another's.</summary>
public sealed record QuantitySet(string Name, IReadOnlyList<Quantity> Quantities, string? Key = null, string? Label = null, string? Material = null);

/// <summary>One quantity: its name, value, kind (LENGTH, AREA, VOLUME, COUNT, ...) and label.</summary>
public sealed record Quantity(string Name, double Value, string Kind, string? Label = null);
