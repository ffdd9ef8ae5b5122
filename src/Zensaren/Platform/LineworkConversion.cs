using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Turns a shape drawn in a view into elements: `linework.convert` hands it to the registered
/// converter asked for, and runs the steps it proposes.</summary>
public static class LineworkConversion
{
    /// <summary>The storey of a plan view; a view of any other kind is refused.</summary>
    public static Entity PlanStorey(IModelView m, Entity view) =>
        view.Str("kind") == "plan" && m.Get(view.Str("storeyId") ?? "") is { Class: Spatial.Storey } storey
            ? storey : throw new CommandException("Draw it on a storey's plan.");

    /// <summary>An option's number, if it has one.</summary>
    public static double? Num(JsonObject o, string key) => Json.Number(o[key]);

    public static void Register(IModuleRegistry r) =>
        r.Command("linework.convert", "Convert linework", (ctx, a) =>
        {
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            var key = (string?)a["converter"];
            var converter = ctx.Services.All<LineworkConverter>().FirstOrDefault(c => c.Key == key)
                ?? throw new CommandException($"There is no converter „{key}”: {string.Join(", ", ctx.Services.All<LineworkConverter>().Select(c => c.Key))}.");
            if (!converter.Views.Contains(view.Str("kind") ?? "")) throw new CommandException($"{converter.Label} are drawn in a {string.Join(" or ", converter.Views)} view.");
            var shape = new LineworkShape((string?)a["kind"] ?? "polyline", Args.Points(a), a["closed"] is JsonValue c && c.TryGetValue(out bool closed) && closed,
                a["mid"] is null ? null : Args.PointOf(a["mid"]));
            // Options not given take the converter's defaults.
            var options = a["options"] as JsonObject ?? [];
            foreach (var o in converter.Options) if (!options.ContainsKey(o.Key) && o.Default is not null) options[o.Key] = o.Default.DeepClone();
            var steps = converter.Convert(new ModelQuery(ctx.Model, ctx.Services), view, shape, options);
            return new JsonObject { ["steps"] = TableSteps.Run(ctx, steps) };
        });
}
