using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Where a formula name can read besides its own element: "type.Width" on the element's
/// type, "storey.elevation" on its storey, and up to its building, site and project. The project's
/// own parameters are also the globals every formula reads by their bare name.</summary>
public static class ParamScopes
{
    public static readonly string[] Names = ["type", "storey", "building", "site", "project"];

    /// <summary>The scope a name opens with ("storey.height") and the name within it; null for a
    /// name that opens with no scope. The scope is null where the element has none of that kind.</summary>
    public static (Entity? Scope, string Local)? Split(IModelView m, Entity e, string name)
    {
        int dot = name.IndexOf('.');
        if (dot <= 0 || dot == name.Length - 1) return null;
        string scope = name[..dot].ToLowerInvariant();
        return Names.Contains(scope) ? (Of(m, e, scope), name[(dot + 1)..]) : null;
    }

    /// <summary>The element of that scope for this element.</summary>
    public static Entity? Of(IModelView m, Entity e, string scope)
    {
        Entity? storey = Spatial.StoreyOf(m, e.Id) ?? HostStorey(m, e);
        return scope switch
        {
            "type" => m.RelatingOf(e.Id, "IfcRelDefinesByType"),
            "storey" => storey,
            "building" => Up(m, storey ?? e, "IfcBuilding"),
            "site" => Up(m, storey ?? e, "IfcSite"),
            "project" => Spatial.Project(m),
            _ => null,
        };
    }

    /// <summary>The storey of what the element stands in: the wall an opening it fills voids, else what it voids
    /// (a platform's terrain); the IFC export places a door or window so.</summary>
    static Entity? HostStorey(IModelView m, Entity e) =>
        (m.RelatingOf(e.Id, "IfcRelFillsElement") is { } f ? m.RelatingOf(f.Id, "IfcRelVoidsElement") : m.RelatingOf(e.Id, "IfcRelVoidsElement")) is { } h
            ? Spatial.StoreyOf(m, h.Id) : null;

    /// <summary>The nearest assembly of that class above the element (itself included).</summary>
    static Entity? Up(IModelView m, Entity e, string cls) =>
        e.Class == cls ? e : Assemblies.PathOf(m, e.Id).Reverse().Select(m.Get).FirstOrDefault(x => x?.Class == cls);

    /// <summary>The project's parameters by name: the values every formula reads.</summary>
    public static IEnumerable<KeyValuePair<string, JsonObject>> Globals(IModelView m) =>
        (Spatial.Project(m)?.Attrs["params"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(p => (string?)p["name"] is { Length: > 0 })
            .Select(p => KeyValuePair.Create((string)p["name"]!, p));

    /// <summary>A project parameter's value, its formula evaluated on the project; null where there is none.</summary>
    public static XValue? ProjectFormulaValue(IModelView m, string name)
    {
        string key = TagText.Squash(name);
        if (Spatial.Project(m) is not { } project
            || Globals(m).FirstOrDefault(g => TagText.Squash(g.Key) == key).Value is not { } p) return null;
        return ParamFormulas.IsFormula(p) ? ParamFormulas.EvaluateValue(m, project, null, p).Result
            : p["value"] is JsonValue v ? (v.TryGetValue(out bool b) ? XValue.Of(b) : Json.Number(v) is { } d ? XValue.Of(d)
                : v.TryGetValue(out string? t) ? XValue.Read(t) : null) : null;
    }
}
