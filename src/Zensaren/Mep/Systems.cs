using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Distribution systems (IfcDistributionSystem): the service each distributes (<c>service</c>)
/// and the defaults its runs are laid by (<c>defaults</c>, over the service's own).</summary>
public static class Systems
{
    public const string Class = "IfcDistributionSystem";

    public static void Register(IModuleRegistry r) =>
        r.Class(new ClassDescriptor(Class, "Distribution system",
            [new FieldDescriptor("service", "Service", "choice", Options: [.. Services.All])], "#8a8f98", "system"));

    public static Entity Require(IModelView m, string? id) =>
        id is not null && m.Get(id) is { Class: Class } s ? s : throw new CommandException(id is null ? "Which system? (systemId)" : "There is no such system.");

    public static string Service(Entity system) => system.Str("service") ?? "heating";

    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    public static SystemDefaults Of(Entity system) => SystemDefaults.For(Service(system), system.Attrs["defaults"] as JsonObject);
}
