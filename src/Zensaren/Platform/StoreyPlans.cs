using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A storey's own plan: the view its <c>plan:</c> id opens. A storey has a built-in plan until
/// a view is rehomed under it, which its <c>plan</c> attribute then names.</summary>
public static class StoreyPlans
{
    /// <summary>The view rehomed under the storey, or null while it has its built-in plan.</summary>
    public static Entity? Of(IModelView m, string storeyId) =>
        m.Get(storeyId)?.Str("plan") is { } id && m.Get(id) is { Class: Views.Class } view ? view : null;

    /// <summary>Makes the view the storey's own plan: what was laid in its built-in plan is laid in the view.</summary>
    public static void Rehome(ICommandContext ctx, string storeyId, string viewId)
    {
        var storey = Spatial.Require(ctx.Model, storeyId, Spatial.Storey);
        var attrs = storey.CloneAttrs();
        attrs["plan"] = viewId;
        ctx.Replace(storey.With(attrs: attrs));
        foreach (var e in ctx.Model.Entities.Where(e => e.Str("viewId") == "plan:" + storeyId).ToList())
        {
            var moved = e.CloneAttrs();
            moved["viewId"] = viewId;
            ctx.Replace(e.With(attrs: moved));
        }
    }
}
