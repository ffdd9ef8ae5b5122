using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The views of the model (ZensarenView elements) and the built-in ones that their ids name:
/// <c>plan:&lt;storey&gt;</c>, a storey's own plan, and <c>3d</c>, the project's shared 3D view.</summary>
public static partial class Views
{
    public const string Class = "ZensarenView";
    public static readonly string[] Kinds = ["plan", "section", "elevation", "plane", "3d"];
    public static readonly string[] Directions = ["north", "south", "east", "west"];

    /// <summary>A plan's cut above its storey's level, in metres, where it sets none.</summary>
    public const double DefaultCut = 1.2;

    /// <summary>The view of that id: a view element, a sheet's paper, a storey's own plan or the shared 3D view.</summary>
    public static Entity? Find(IModelView m, string id)
    {
        if (m.Get(id) is { } e) return e.Class == Class || PaperViews.Is(e) ? e : null;
        if (id == "3d") return new Entity("3d", Class, "3D", new JsonObject { ["kind"] = "3d" });
        if (!id.StartsWith("plan:", StringComparison.Ordinal) || m.Get(id[5..]) is not { Class: Spatial.Storey } storey) return null;
        return StoreyPlans.Of(m, storey.Id) ?? new Entity(id, Class, storey.Name, new JsonObject
        {
            ["kind"] = "plan", ["storeyId"] = storey.Id, ["scale"] = 100, ["cutHeight"] = DefaultCut,
        });
    }

    /// <summary>The heights a view cuts and sees: for a plan its cut above its storey and its view
    /// range; for another view the cut at its own height and the model's whole depth.</summary>
    public static ViewRanges.Resolved Range(IModelView m, Entity view)
    {
        var storey = view.Str("storeyId") is { } sid ? m.Get(sid) : null;
        var level = storey?.Num("elevation") ?? 0;
        var cutHeight = view.NumOrNull("cutHeight") ?? DefaultCut;
        var cut = level + cutHeight;
        if (view.Str("kind") is not ("plan" or null) || SitePlans.Of(view) is not null)
            return new(cut, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
        var range = ViewRange.From(view.Attrs["viewRange"]) ?? ViewRanges.Default(cutHeight);
        return new(cut, ViewRanges.Height(m, storey, range.Top), ViewRanges.Height(m, storey, range.Bottom), ViewRanges.Height(m, storey, range.Depth));
    }
}
