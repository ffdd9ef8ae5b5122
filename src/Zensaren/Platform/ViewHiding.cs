using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Elements a view leaves out: those its <c>hide</c> lists, and those a request hides for
/// the moment (its own <c>hide</c>). Views.Register registers it with the views; the tree names
/// nothing that it adds to the engine, so it registers nothing of its own.</summary>
public static class ViewHiding
{
    public static void Register(IModuleRegistry r) { }

    /// <summary>The ids the view leaves out.</summary>
    public static HashSet<string> Hidden(Entity view) =>
        (view.Attrs["hide"] as JsonArray ?? []).Select(n => (string?)n).OfType<string>().ToHashSet();

    /// <summary>The view as a request sees it: what the request hides is left out too, for this
    /// drawing only; the view itself is not changed.</summary>
    public static Entity Temporary(IModelView m, Entity view, JsonObject args)
    {
        if (args["hide"] is not JsonArray more || more.Count == 0) return view;
        var attrs = view.CloneAttrs();
        attrs["hide"] = new JsonArray([.. Hidden(view).Concat(more.Select(n => (string?)n).OfType<string>()).Distinct().Select(id => (JsonNode)id)]);
        return view.With(attrs: attrs);
    }
}
