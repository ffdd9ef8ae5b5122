namespace Zensaren.Platform;

/// <summary>One field of a class's properties panel: the attribute's key, its label, its kind
/// (length, number, text, choice, bool, color, ...), its range or choices, and when it shows.</summary>
public sealed class FieldDescriptor(string key, string label, string type, double? Min = null, double? Max = null,
    IReadOnlyList<string>? Options = null, bool Drilldown = false, FieldCondition? When = null, bool ReadOnly = false)
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Type { get; } = type;
    public double? Min { get; } = Min;
    public double? Max { get; } = Max;
    public IReadOnlyList<string>? Options { get; } = Options;
    public bool Drilldown { get; } = Drilldown;
    public FieldCondition? Condition { get; } = When;
    public bool ReadOnly { get; } = ReadOnly;

    /// <summary>Shown only while another field has a value; "!value" shows it while it has not.</summary>
    public static FieldCondition When(string key, string value) =>
        value.StartsWith('!') ? new(key, value[1..], true) : new(key, value, false);
}

/// <summary>When a field shows: another field equal, or not equal, to a value.</summary>
public sealed record FieldCondition(string Key, string Value, bool Not);
