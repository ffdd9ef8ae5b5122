using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A view's own style (its <c>styleOverrides</c>): which layers it shows, whether its
/// elevations and sections hatch the surfaces they see, and whether faces of one material join.</summary>
public static class ViewStyles
{
    /// <summary>How a view draws its surfaces: hatched or not, joined across elements or not.</summary>
    public sealed record Style(bool SurfaceHatch, bool Joins);

    /// <summary>The layers a request shows and hides, as the view keeps them: a layer name to
    /// whether it shows. A list names the layers hidden.</summary>
    public static JsonNode LayersOf(JsonNode? layers)
    {
        var kept = new JsonObject();
        if (layers is JsonArray hidden)
            foreach (var name in hidden.Select(n => (string?)n)) kept[name ?? throw new CommandException("A layer is named by text.")] = false;
        else if (layers is JsonObject shown)
            foreach (var (name, value) in shown)
                kept[name] = value is JsonValue v && v.TryGetValue(out bool on) ? on : throw new CommandException($"Whether layer {name} shows is true or false.");
        else throw new CommandException("The layers are a list of those hidden, or each layer's name with true or false.");
        return kept;
    }

    public static Style Of(IModelView m, Entity view)
    {
        var own = view.Attrs["styleOverrides"] as JsonObject;
        bool Flag(string key) => own?[key] is JsonValue v && v.TryGetValue(out bool b) ? b : true;
        return new Style(Flag("surfaceHatch"), Flag("joins"));
    }

    /// <summary>Whether the view shows a layer (a class's category, or the class): shown unless its styles hide it.</summary>
    public static bool Shows(Entity view, string layer) =>
        view.Attrs["styleOverrides"]?["layers"]?[layer] is not JsonValue v || !v.TryGetValue(out bool on) || on;
}
