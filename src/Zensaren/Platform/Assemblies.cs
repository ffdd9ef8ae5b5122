using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Elements made of other elements (IfcRelAggregates).</summary>
public static class Assemblies
{
    public const string Aggregates = "IfcRelAggregates";

    /// <summary>The assemblies that hold the element, the outermost first.</summary>
    public static IEnumerable<string> PathOf(IModelView m, string id)
    {
        var path = new List<string>();
        var seen = new HashSet<string> { id };
        for (var at = m.RelatingOf(id, Aggregates); at is not null && seen.Add(at.Id); at = m.RelatingOf(at.Id, Aggregates))
            path.Insert(0, at.Id);
        return path;
    }
}
