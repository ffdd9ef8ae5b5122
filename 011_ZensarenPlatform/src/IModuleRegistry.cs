using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Where a module registers what it offers, by name: commands change the model,
/// queries read it, and an element class gets its geometry and quantities.</summary>
public interface IModuleRegistry
{
    void Command(string name, string label, Func<ICommandContext, JsonObject, JsonNode?> run);
    void Query(string name, Func<IQueryContext, JsonObject, JsonNode?> run);
    void Geometry(string cls, Func<Entity, IModelView, IServices?, ElementGeometry?> make);
    void Quantities(string cls, Func<Entity, ElementGeometry?, IModelView, IEnumerable<QuantitySet>> make);
    void Service<T>(T service) where T : class;
}
