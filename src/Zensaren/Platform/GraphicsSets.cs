using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A view's graphics set (its <c>graphics</c>): the storeys it shows, its categories' and
/// elements' own line styles. The project's shared 3D view keeps its set on the project
/// (<c>graphics3d</c>).</summary>
public static class GraphicsSets
{
    /// <summary>The shared 3D view as a view, its set on it.</summary>
    public static Entity As3dView(IModelView m) =>
        new("3d", Views.Class, "3D", new JsonObject { ["kind"] = "3d", ["graphics"] = Spatial.Project(m)?.Attrs["graphics3d"]?.DeepClone() });

    /// <summary>The graphics set a view draws with, or null where it has none.</summary>
    public static JsonObject? Of(IModelView m, Entity? view) =>
        view is null ? null : (view.Id == "3d" ? Spatial.Project(m)?.Attrs["graphics3d"] : view.Attrs["graphics"]) as JsonObject;

    /// <summary>The set of a 3D view (<c>3d</c>, or a saved one) to change, and how to write it back.</summary>
    public static (JsonObject Set, Action<JsonObject> Write) Target(ICommandContext ctx, string id)
    {
        var holder = id == "3d"
            ? Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.")
            : ctx.Model.Get(id) is { Class: Views.Class } v ? v : throw new CommandException("Not a view.");
        var key = id == "3d" ? "graphics3d" : "graphics";
        var set = holder.Attrs[key]?.DeepClone() as JsonObject ?? new JsonObject();
        return (set, written =>
        {
            var attrs = holder.CloneAttrs();
            attrs[key] = written;
            ctx.Replace(holder.With(attrs: attrs));
        });
    }
}
