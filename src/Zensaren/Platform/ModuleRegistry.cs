using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>What the modules registered, kept by the session.</summary>
public sealed class ModuleRegistry : IModuleRegistry, IServices, IGeometryProducers, ICutters
{
    public Dictionary<string, (string Label, Func<ICommandContext, JsonObject, JsonNode?> Run)> Commands { get; } = [];
    public Dictionary<string, Func<IQueryContext, JsonObject, JsonNode?>> Queries { get; } = [];
    public Dictionary<string, ClassDescriptor> Classes { get; } = [];
    public Dictionary<string, Func<Entity, IModelView, IServices?, ElementGeometry?>> Geometries { get; } = [];
    public Dictionary<string, Func<Entity, ElementGeometry?, IModelView, IEnumerable<QuantitySet>>> QuantitySets { get; } = [];
    public Dictionary<string, JsonNode> Catalogs { get; } = [];
    /// <summary>The classes whose elements cut others, with their priority.</summary>
    public Dictionary<string, int> Cutters { get; } = [];
    private readonly List<object> _services = [];
    private readonly Dictionary<string, string> _moduleOf = [];

    /// <summary>The module registering now: what it registers for a class is its.</summary>
    public string Module { get; set; } = "core";

    /// <summary>The name of each module that registered, by id.</summary>
    public Dictionary<string, string> ModuleNames { get; } = [];

    /// <summary>The module a class belongs to: the one that described it or made its geometry.</summary>
    public string ModuleOf(string cls) => _moduleOf.GetValueOrDefault(cls, "core");

    private void Owns(string cls) => _moduleOf.TryAdd(cls, Module);

    public void Command(string name, string label, Func<ICommandContext, JsonObject, JsonNode?> run) => Commands[name] = (label, run);
    public void Query(string name, Func<IQueryContext, JsonObject, JsonNode?> run) => Queries[name] = run;
    public void Class(ClassDescriptor d) { Classes[d.Class] = d; Owns(d.Class); }
    public void Geometry(string cls, Func<Entity, IModelView, IServices?, ElementGeometry?> make) { Geometries[cls] = make; Owns(cls); }
    public void Quantities(string cls, Func<Entity, ElementGeometry?, IModelView, IEnumerable<QuantitySet>> make) => QuantitySets[cls] = make;
    GeometryProducer? IGeometryProducers.Geometry(string cls) => Geometries.GetValueOrDefault(cls) is { } make ? new GeometryProducer(make) : null;
    public void Catalog(string name, JsonNode items) => Catalogs[name] = items;
    public void Cutter(string cls, int priority) => Cutters[cls] = priority;
    /// <summary>An element's place in the order of what cuts what: its class's priority, where one was registered.</summary>
    CutLevel? ICutters.Level(Entity e) => Cutters.TryGetValue(e.Class, out var p) ? new CutLevel(p, true) : null;

    /// <summary>A service; one object registered twice (a module that is also its own service) counts once.</summary>
    public void Service<T>(T service) where T : class { if (!_services.Contains(service)) _services.Add(service); }

    public T? Get<T>() where T : class => _services.OfType<T>().FirstOrDefault();
    public IReadOnlyList<T> All<T>() where T : class => [.. _services.OfType<T>()];
}
