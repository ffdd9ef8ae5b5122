using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The build-up of a layered type (its <c>layers</c>: material, name, thickness), or of an element through its own layers or its type's,
/// else as a module's <see cref="IBuildUps"/> gives it.</summary>
public static class BuildUps
{
    public static BuildUp? OfType(IModelView m, Entity type) =>
        type.Attrs["layers"] is JsonArray { Count: > 0 } layers
            ? new BuildUp(type.Class is not "IfcWallType",
                [.. layers.OfType<JsonObject>().Select((l, i) => new BuildupLayer(i, Json.Number(l["thickness"]) ?? 0,
                    (string?)l["material"] ?? "", (string?)l["name"] ?? m.Get((string?)l["material"] ?? "")?.Name ?? ""))])
            : null;

    public static BuildUp? Of(IModelView m, Entity e, IServices? services) =>
        OfType(m, e) ?? (m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } type ? OfType(m, type) : null)
        ?? services?.All<IBuildUps>().Select(s => s.Of(m, e)).FirstOrDefault(u => u is not null);
}
