namespace Zensaren.Model;

/// <summary>The relations of one kind that name an element.</summary>
public static class RelationKinds
{
    public static IEnumerable<Relation> RelationsOf(this IModelView m, string id, string kind) =>
        m.RelationsOf(id).Where(r => r.Kind == kind);
}
