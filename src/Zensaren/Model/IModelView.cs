namespace Zensaren.Model;

/// <summary>What a command or a query may read of the model.</summary>
public interface IModelView
{
    Entity? Get(string id);
    IEnumerable<Entity> OfClass(string cls);
    /// <summary>Every entity, in the order they were added.</summary>
    IEnumerable<Entity> Entities { get; }
    IEnumerable<Relation> Relations { get; }
    /// <summary>Each entity's and relation's place in the model's order.</summary>
    IReadOnlyDictionary<string, int> Order { get; }
    /// <summary>The relations that name the element, relating or related.</summary>
    IEnumerable<Relation> RelationsOf(string id);
    /// <summary>The element that the element is related to by a relation of that kind.</summary>
    Entity? RelatingOf(string id, string kind);
    /// <summary>The elements related to the element by relations of that kind.</summary>
    IEnumerable<Entity> RelatedOf(string id, string kind);
    /// <summary>How many times the view has changed in place: a cache of what was worked out from it
    /// holds while this stays. A version that never changes (ModelData) keeps 0, since a change makes
    /// another version.</summary>
    long Revision => 0;
}
