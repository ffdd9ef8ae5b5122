using System.Text.Json.Nodes;

namespace Zensaren.Platform.Documents;

/// <summary>The project's own facts as document fields: its name, and each text the project holds, as
/// project.&lt;key&gt;.</summary>
public static class ProjectInfo
{
    /// <summary>Nothing to register: the core's document fields read the project through <see cref="Fields"/>.</summary>
    public static void Register(IModuleRegistry r) { }

    public static IEnumerable<DocField> Fields(IQueryContext q)
    {
        var p = Spatial.Project(q.Model);
        yield return new DocField("project.name", "Project", p?.Name ?? "");
        if (p is null) yield break;
        foreach (var (key, node) in p.Attrs)
            if (node is JsonValue v && v.TryGetValue(out string? s) && key != "name")
                yield return new DocField("project." + key, key, s);
    }
}
