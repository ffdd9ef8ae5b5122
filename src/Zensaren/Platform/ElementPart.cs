namespace Zensaren.Platform;

/// <summary>One part of an element as a schedule lists it: its key within the element, and its fields' values
/// (numbers or texts).</summary>
public sealed record ElementPart(string Key, IReadOnlyDictionary<string, object> Fields)
{
    public static ElementPart Of(string key, params (string Field, object Value)[] fields) =>
        new(key, fields.ToDictionary(f => f.Field, f => f.Value));
}
