using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>What a label writes of an element: its fields by name (its identity, parameters,
/// attributes, imported properties and derived fields), and templates of {fields}.</summary>
public static class TagText
{
    /// <summary>The fields every element has.</summary>
    public static readonly string[] Builtin = ["name", "mark", "type", "class"];

    /// <summary>A field name as it is matched: lower case, without spaces, underscores or hyphens
    /// ("Gross Area", "gross_area" and "GrossArea" are one field).</summary>
    public static string Squash(string name) =>
        new([.. name.Where(c => !char.IsWhiteSpace(c) && c is not ('_' or '-')).Select(char.ToLowerInvariant)]);

    /// <summary>An imported property (its "ifc" → "psets" → set → property): "Pset_WallCommon.FireRating"
    /// names the set, a bare name takes the first set that has it.</summary>
    public static JsonNode? ImportedNode(Entity? e, string name)
    {
        if (e?.Attrs["ifc"]?["psets"] is not JsonObject sets) return null;
        int dot = name.LastIndexOf('.');
        string prop = Squash(dot >= 0 ? name[(dot + 1)..] : name);
        string? set = dot > 0 ? Squash(name[..dot]) : null;
        return sets.Where(s => set == null || Squash(s.Key) == set).Select(s => s.Value).OfType<JsonObject>()
            .SelectMany(s => s).FirstOrDefault(p => Squash(p.Key) == prop).Value;
    }

    /// <summary>An imported value written out: a list joined by commas, an object by its "value".</summary>
    public static string ImportedText(JsonNode v) => v switch
    {
        JsonArray a => string.Join(", ", a.Where(x => x != null).Select(x => ImportedText(x!))),
        JsonObject o => o["value"] is { } inner ? ImportedText(inner) : o.ToJsonString(),
        JsonValue j when j.TryGetValue(out string? s) => s,
        _ => v.ToJsonString(),
    };

    /// <summary>A length as a tag writes it: in the tag's unit, or the project's where it says "project";
    /// nothing where there is no length.</summary>
    public static string Length(double? metres, string unit, string units) =>
        metres is { } v ? Zensaren.Drawing.Standards.FormatDimension(v, unit is "project" or "" ? units : unit, -1, suppressZeros: true) : "";

    /// <summary>The element's mark: its own, else its type's, else its name.</summary>
    public static string Mark(IModelView m, Entity e) =>
        e.Str("mark") ?? m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Str("mark") ?? e.Name;

    /// <summary>The template with its {fields} read on the element: a value given first, then the
    /// field as a formula reads it. A field that reads nothing writes nothing.</summary>
    public static string Fill(string template, IModelView m, Entity e, IReadOnlyDictionary<string, string>? values, string units,
        Func<string, double?>? more)
    {
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        return LiveText.Formulas(template, name =>
            values?.FirstOrDefault(kv => Squash(kv.Key) == Squash(name)).Value is { } given ? XValue.Read(given)
            : ParamFormulas.Read(m, e, type, more, name) ?? XValue.Of(""), []);
    }

    /// <summary>The fields a label can write of the element, each with its value as written out; with a
    /// query, its quantities too (by their names, and without their Net or Gross).</summary>
    public static JsonNode Fields(IModelView m, Entity e, string units, IQueryContext? q = null)
    {
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        var more = q is null ? null : ParamFormulas.Quantities(q, e.Id);
        var names = Builtin.Concat(DerivedFields.Names)
            .Concat(new[] { e, type }.SelectMany(h => h?.Attrs["params"] as JsonArray ?? []).OfType<JsonObject>().Select(p => (string?)p["name"]).OfType<string>())
            .Concat(e.Attrs.Where(kv => kv.Value is JsonValue).Select(kv => kv.Key))
            .Concat((q?.Quantities(e.Id) ?? []).SelectMany(s => s.Quantities).SelectMany(x => new[] { System.Text.RegularExpressions.Regex.Replace(x.Name, "^(Net|Gross)", ""), x.Name }))
            .DistinctBy(Squash);
        return new JsonArray([.. names.Select(n => (JsonNode)new JsonObject
        {
            ["field"] = n, ["value"] = ParamFormulas.Read(m, e, type, more, n)?.AsText,
        })]);
    }

    /// <summary>One field's text on the element.</summary>
    public static string Value(IModelView m, Entity e, string field, IReadOnlyDictionary<string, string>? values, string units,
        Func<string, double?>? more) => Fill("{" + field + "}", m, e, values, units, more);

    /// <summary>A template's lines (a "|" breaks the line), each filled; a bracketed part
    /// ("[, λ = {λ}]") is written only when every field in it writes something.</summary>
    public static IReadOnlyList<string> Lines(string template, IModelView m, Entity e, IReadOnlyDictionary<string, string>? values, string units,
        Func<string, double?>? more = null) =>
        [.. template.Split('|').Select(line =>
        {
            var sb = new System.Text.StringBuilder();
            for (int at = 0; at < line.Length;)
            {
                int open = line.IndexOf('[', at), close = open < 0 ? -1 : line.IndexOf(']', open);
                if (close < 0) { sb.Append(Fill(line[at..], m, e, values, units, more)); break; }
                sb.Append(Fill(line[at..open], m, e, values, units, more));
                var part = line[(open + 1)..close];
                var fields = part.Split('{').Skip(1).Select(f => f.Split('}')[0]);
                if (fields.All(f => Value(m, e, f, values, units, more).Trim() is { Length: > 0 } v && v != "?")) sb.Append(Fill(part, m, e, values, units, more));
                at = close + 1;
            }
            return sb.ToString().Trim();
        })];
}
