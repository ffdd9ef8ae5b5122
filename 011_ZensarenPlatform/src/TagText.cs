using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>What a tag writes: an element's fields by name (its own, its type's, or a value the
/// caller hands in), and templates that spell them: <c>{field}</c> stands for a field, a bracketed
/// part <c>[, λ = {λ}]</c> is left out when a field in it is empty, and <c>|</c> breaks the line.</summary>
public static class TagText
{
    /// <summary>The fields every element offers.</summary>
    public static readonly string[] Builtin = ["mark", "name", "class", "type", "storey", "length", "width", "height", "thickness"];

    static readonly string[] Lengths = ["length", "width", "height", "thickness", "sill", "depth", "radius", "elevation", "baseOffset"];

    /// <summary>A field's name as it is matched: letters and digits, lower case.</summary>
    public static string Squash(string name) =>
        new([.. name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    /// <summary>The element's mark: its own, else its name.</summary>
    public static string Mark(IModelView m, Entity e) => e.Str("mark") is { Length: > 0 } k ? k : e.Name;

    /// <summary>A length in metres written in the unit (a tag type's, or the project's for "project").</summary>
    public static string Length(double metres, string? unit, string projectUnits) =>
        Standards.FormatDimension(metres, unit is null or "" or "project" ? projectUnits : unit, -1, true);

    /// <summary>A field's text on the element; empty when it has none.</summary>
    public static string Value(IModelView m, Entity e, string field, JsonObject? values, string units, JsonObject? more)
    {
        var key = Squash(field);
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        JsonNode? Find(JsonObject? o) => o?.FirstOrDefault(kv => Squash(kv.Key) == key).Value;
        if ((Find(values) ?? Find(more)) is { } given) return Text(given, key, units);
        switch (key)
        {
            case "mark": return Mark(m, e);
            case "name": return e.Name;
            case "class": return e.Class;
            case "type": return type?.Name ?? "";
            case "storey": return Spatial.StoreyOf(m, e.Id)?.Name ?? "";
            case "length" when e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray:
                return Length((Args.PointOf(e.Attrs["end"]) - Args.PointOf(e.Attrs["start"])).Length, null, units);
        }
        return (Find(e.Attrs) ?? Find(type?.Attrs) ?? Find(e.Attrs["properties"] as JsonObject)) is { } v ? Text(v, key, units) : "";
    }

    static string Text(JsonNode v, string key, string units) =>
        Json.Number(v) is { } d
            ? Lengths.Any(l => Squash(l) == key) ? Length(d, null, units) : d.ToString("0.##", CultureInfo.InvariantCulture)
            : v is JsonValue s && s.TryGetValue(out string? str) ? str : v is JsonValue b && b.TryGetValue(out bool yes) ? (yes ? "yes" : "no") : "";

    /// <summary>A one-line template filled: each field by its value, each bracketed part dropped
    /// when a field in it is empty.</summary>
    public static string Fill(string template, IModelView m, Entity e, JsonObject? values, string units, JsonObject? more = null)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < template.Length; i++)
        {
            if (template[i] == '[' && template.IndexOf(']', i) is var close and > 0)
            {
                var part = template[(i + 1)..close];
                bool empty = false;
                var filled = Fields(part, f => { var v = Value(m, e, f, values, units, more); empty |= v.Length == 0; return v; });
                if (!empty) sb.Append(filled);
                i = close;
            }
            else if (template[i] == '{' && template.IndexOf('}', i) is var end and > 0)
            {
                sb.Append(Value(m, e, template[(i + 1)..end], values, units, more));
                i = end;
            }
            else sb.Append(template[i]);
        }
        return sb.ToString().Trim();
    }

    static string Fields(string part, Func<string, string> value)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < part.Length; i++)
            if (part[i] == '{' && part.IndexOf('}', i) is var end and > 0) { sb.Append(value(part[(i + 1)..end])); i = end; }
            else sb.Append(part[i]);
        return sb.ToString();
    }

    /// <summary>A template's lines, each filled.</summary>
    public static IEnumerable<string> Lines(string template, IModelView m, Entity e, JsonObject? values, string units) =>
        template.Split('|').Select(l => Fill(l, m, e, values, units));

    /// <summary>The fields a tag of the element may write, with what each reads now.</summary>
    public static JsonNode Fields(IModelView m, Entity e, string units)
    {
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        var names = Builtin.Concat(e.Attrs.Concat(type?.Attrs ?? []).Concat(e.Attrs["properties"] as JsonObject ?? [])
                .Where(kv => kv.Value is JsonValue).Select(kv => kv.Key))
            .DistinctBy(Squash);
        return new JsonArray([.. names.Select(f => (JsonNode)new JsonObject { ["field"] = f, ["value"] = Value(m, e, f, null, units, null) })
            .Where(o => o["value"]!.GetValue<string>().Length > 0 || Builtin.Contains((string?)o["field"]))]);
    }
}
