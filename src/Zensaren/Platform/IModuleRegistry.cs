using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Where a module registers what it offers, by name: commands change the model,
/// queries read it, an element class gets its description, geometry and quantities, and
/// catalogs and services are there for the clients and the other modules.</summary>
public interface IModuleRegistry
{
    void Command(string name, string label, Func<ICommandContext, JsonObject, JsonNode?> run);
    void Query(string name, Func<IQueryContext, JsonObject, JsonNode?> run);
    void Class(ClassDescriptor d);
    void Geometry(string cls, Func<Entity, IModelView, IServices?, ElementGeometry?> make);
    void Quantities(string cls, Func<Entity, ElementGeometry?, IModelView, IEnumerable<QuantitySet>> make);
    void Catalog(string name, JsonNode items);
    void Service<T>(T service) where T : class;
    /// <summary>The elements of a class cut others where they meet, at that priority.</summary>
    void Cutter(string cls, int priority);
}
