namespace Zensaren.Platform;

/// <summary>One row of an imported table, its cells by the target's column keys, each with the
/// unit its heading gave; <see cref="Shared"/> lasts the whole import.</summary>
public sealed class TableRow(IReadOnlyDictionary<string, string> cells, IReadOnlyDictionary<string, string?> units, IDictionary<string, object> shared)
{
    public IDictionary<string, object> Shared { get; } = shared;

    public bool Has(string key) => Text(key) is not null;

    /// <summary>The cell's text, or null where it is empty.</summary>
    public string? Text(string key) => cells.TryGetValue(key, out var v) && v.Trim() is { Length: > 0 } t ? t : null;

    /// <summary>The cell's text, or the row is refused.</summary>
    public string Need(string key, string label) => Text(key) ?? throw new CommandException($"{label} is empty.");

    /// <summary>The unit the column's heading gave, as "Value [kN]" or "x (cm)".</summary>
    public string? Unit(string key) => units.TryGetValue(key, out var u) ? u : null;

    /// <summary>The cell's number in the engine's unit of that kind: a unit written in the cell wins over the heading's.</summary>
    public double? Num(string key, string kind)
    {
        if (Text(key) is not { } t) return null;
        if (TableUnits.Split(t) is not var (v, unit)) throw new CommandException($"„{t}” is not a number.");
        return v * TableUnits.Factor(kind, unit ?? Unit(key));
    }
}
