using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The changes a command makes to the model, all kept as one version.</summary>
public interface IEdit
{
    /// <summary>The model as the command has changed it so far.</summary>
    IModelView Model { get; }
    string NewId();
    void Add(Entity e);
    void Replace(Entity e);
    void Remove(string id);
    void AddRelation(Relation r);
    void ReplaceRelation(Relation r);
    void RemoveRelation(string id);
}

/// <summary>What a command runs with: its edit, the services, and who asked.</summary>
public interface ICommandContext : IEdit
{
    IServices Services { get; }
    string Author { get; }
    /// <summary>Where background work started by the command brings its change.</summary>
    IDeliveries? Deliveries => null;
}

/// <summary>What a query reads: the model, the services, the elements' geometry and quantities,
/// and what each class is.</summary>
public interface IQueryContext
{
    IModelView Model { get; }
    IServices Services { get; }
    ElementGeometry? Geometry(string id);
    IReadOnlyList<QuantitySet> Quantities(string id);
    ClassDescriptor? Describe(string cls);
    /// <summary>Where background work started by the query brings its change.</summary>
    IDeliveries? Deliveries => null;
}
