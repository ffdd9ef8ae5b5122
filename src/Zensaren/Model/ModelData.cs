using System.Collections.Immutable;

namespace Zensaren.Model;

/// <summary>One version of the model: entities and relations by id, and the order they came in.
/// It is immutable, so a version kept in the history costs only what changed since the one before.</summary>
public sealed class ModelData : IModelView
{
    public static readonly ModelData Empty = new(ImmutableDictionary<string, Entity>.Empty,
        ImmutableDictionary<string, Relation>.Empty, ImmutableList<string>.Empty);

    public ImmutableDictionary<string, Entity> ById { get; }
    public ImmutableDictionary<string, Relation> RelationsById { get; }
    /// <summary>Entity and relation ids in the order they were added.</summary>
    public ImmutableList<string> Ids { get; }

    private IReadOnlyDictionary<string, int>? _order;

    /// <summary>Each id's place in the order they were added.</summary>
    public IReadOnlyDictionary<string, int> Order => _order ??= Ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);

    public ModelData(ImmutableDictionary<string, Entity> byId, ImmutableDictionary<string, Relation> relationsById, ImmutableList<string> ids)
    {
        ById = byId;
        RelationsById = relationsById;
        Ids = ids;
    }

    public Entity? Get(string id) => ById.GetValueOrDefault(id);
    public IEnumerable<Entity> Entities => Ids.Select(Get).OfType<Entity>();
    public IEnumerable<Entity> OfClass(string cls) => Entities.Where(e => e.Class == cls);
    public IEnumerable<Relation> Relations => Ids.Select(id => RelationsById.GetValueOrDefault(id)).OfType<Relation>();
    public IEnumerable<Relation> RelationsOf(string id) => Relations.Where(r => r.Relating == id || r.Related.Contains(id));

    public Entity? RelatingOf(string id, string kind) =>
        Relations.Where(r => r.Kind == kind && r.Related.Contains(id)).Select(r => Get(r.Relating)).FirstOrDefault(e => e is not null);

    public IEnumerable<Entity> RelatedOf(string id, string kind) =>
        Relations.Where(r => r.Kind == kind && r.Relating == id).SelectMany(r => r.Related).Select(Get).OfType<Entity>();

    /// <summary>A version with one entity added or replaced.</summary>
    public ModelData Put(Entity e) =>
        new(ById.SetItem(e.Id, e), RelationsById, ById.ContainsKey(e.Id) ? Ids : Ids.Add(e.Id));

    public ModelData Put(Relation r) =>
        new(ById, RelationsById.SetItem(r.Id, r), RelationsById.ContainsKey(r.Id) ? Ids : Ids.Add(r.Id));

    /// <summary>A version without the entity or relation of that id.</summary>
    public ModelData Drop(string id) => new(ById.Remove(id), RelationsById.Remove(id), Ids.Remove(id));
}
