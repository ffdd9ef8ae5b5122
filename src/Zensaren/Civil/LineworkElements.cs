/*
 * Creates linework from an addLinework request. The command reads the points strictly, removes
 * repeated plan points, and finds a maker by kind in the shared Makers dictionary. It then passes
 * the maker the plan points, their heights, the storey, the name and the layer. Each plain kind's
 * maker stores these as a site feature inside the storey.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Linework on the site: each kind of line has its maker, and the plain kinds make a site
/// feature of their plan points and heights.</summary>
public static class LineworkElements
{
    /// <summary>The makers by kind; a module may add its own.</summary>
    public static readonly Dictionary<string, LineworkMaker> Makers = SiteFeatures.Kinds.ToDictionary(k => k, Feature);

    private static LineworkMaker Feature(string kind) => (ctx, args, storeyId, name, layer, plan, heights) =>
    {
        // A plan point with no matching height gets a height of 0.
        var points = new JsonArray([.. plan.Select((p, i) => new JsonArray(p.X, p.Y, i < heights.Count ? heights[i] : 0))]);
        var e = new Entity(ctx.NewId(), SiteFeatures.Class, name, new JsonObject { ["kind"] = kind, ["layer"] = layer, ["points"] = points });
        ctx.Add(e);
        Spatial.Contain(ctx, storeyId, e.Id);
        return new JsonObject { ["id"] = e.Id };
    };

    public static void Register(IModuleRegistry r)
    {
        r.Command("addLinework", "Linework", (ctx, a) =>
        {
            string kind = (string?)a["kind"] ?? "line";
            if (!Makers.TryGetValue(kind, out var make)) throw new CommandException($"There is no linework „{kind}”.");
            var pts = PointLists.Xyz(a["points"], false);
            var plan = Polyline2.Dedupe([.. pts.Select(p => p.Xy)], kind is "parcel" or "area");
            // Once repeats are removed, a point needs one plan point and every other kind needs
            // two.
            if (plan.Count < (kind == "point" ? 1 : 2)) throw new CommandException("The linework needs its points: [[x, y, z], …].");
            string storey = SiteCommands.StoreyId(ctx.Model, a);
            // Each kept plan point takes the height of the first input point within 1e-6 of it in
            // plan, so if [0,0,5] and [0,0,7] overlap, the height is 5.
            var heights = plan.Select(p => pts.First(q => (q.Xy - p).Length <= 1e-6).Z).ToList();
            // A missing or blank name falls back to the kind.
            string name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : kind;
            return make(ctx, a, storey, name, (string?)a["layer"] ?? "0", plan, heights);
        });
    }
}
