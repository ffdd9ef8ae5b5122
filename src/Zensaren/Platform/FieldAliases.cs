using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>Other names the project gives its fields (its IfcProject's "fieldAliases": alias → a
/// field name, or a list of them tried in order), so a formula or a label may say "Fläche" for
/// GrossArea.</summary>
public static class FieldAliases
{
    /// <summary>The aliases being followed on this thread: an alias that leads back to itself stops there.</summary>
    [ThreadStatic] private static HashSet<string>? _open;

    /// <summary>The first of the alias's fields whose value is good; false where the name is no
    /// alias, or none of its fields gives a good value.</summary>
    public static bool TryResolve(Zensaren.Model.IModelView m, string name, Func<string, XValue?> read, Func<XValue?, bool> good, out XValue? value)
    {
        value = null;
        string key = TagText.Squash(name);
        if (Spatial.Project(m)?.Attrs["fieldAliases"] is not JsonObject aliases
            || aliases.FirstOrDefault(kv => TagText.Squash(kv.Key) == key).Value is not { } to) return false;
        _open ??= [];
        if (!_open.Add(key)) return false;
        try
        {
            foreach (string field in (to is JsonArray list ? list.Select(x => (string?)x) : [(string?)to]).OfType<string>())
                if (TagText.Squash(field) != key && read(field) is var v && good(v)) { value = v; return true; }
            return false;
        }
        finally { _open.Remove(key); }
    }
}
