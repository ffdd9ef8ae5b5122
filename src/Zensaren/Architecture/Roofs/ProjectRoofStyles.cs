using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>The project's own roof styles, on the project under <c>roofStyles</c>: a name to the
/// attributes a roof of that style takes.</summary>
public static class ProjectRoofStyles
{
    public static JsonObject? Of(IModelView m, string? name) =>
        name is { Length: > 0 } && Spatial.Project(m)?.Attrs["roofStyles"]?[name] is JsonObject set ? set : null;

    /// <summary>The style's attributes over the roof's, its edges dropped for the style's.</summary>
    public static void Apply(JsonObject attrs, JsonObject set, IReadOnlyList<Zensaren.Geometry.Vec2> contour)
    {
        attrs.Remove("edges");
        foreach (var (k, v) in set) if (k != "contour") attrs[k] = v?.DeepClone();
        if (set["edges"] is JsonArray edges && edges.Count > contour.Count) attrs["edges"] = new JsonArray([.. edges.Take(contour.Count).Select(x => x?.DeepClone())]);
    }
}
