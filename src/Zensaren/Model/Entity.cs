using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// <summary>One element of the model: its id, IFC class, name, predefined type and attributes.
/// An entity is never changed in place: a command clones its attributes and replaces it.</summary>
public sealed record Entity(string Id, string Class, string Name, JsonObject Attrs, string? PredefinedType = null)
{
    /// <summary>The id that the element keeps across exchanges (IFC's GlobalId).</summary>
    public string GlobalId => Id;

    /// <summary>A text attribute, or null where it is missing or not text.</summary>
    public string? Str(string key) =>
        Attrs[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>A number attribute, or the fallback where it is missing or not a number.</summary>
    public double Num(string key, double or = 0) => NumOrNull(key) ?? or;

    /// <summary>A number attribute, or null.</summary>
    public double? NumOrNull(string key) => Json.Number(Attrs[key]);

    /// <summary>A true-or-false attribute; anything else is false.</summary>
    public bool Bool(string key) => Attrs[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>Whether the attribute is there at all.</summary>
    public bool Has(string key) => Attrs[key] is not null;

    /// <summary>The same element under another name or with other attributes.</summary>
    public Entity With(string? name = null, JsonObject? attrs = null) =>
        this with { Name = name ?? Name, Attrs = attrs ?? Attrs };

    /// <summary>A copy of the attributes, for a command to change and write back.</summary>
    public JsonObject CloneAttrs() => (JsonObject)Attrs.DeepClone();

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["id"] = Id, ["class"] = Class, ["name"] = Name };
        if (PredefinedType is not null) o["predefinedType"] = PredefinedType;
        o["attrs"] = Attrs.DeepClone();
        return o;
    }
}
