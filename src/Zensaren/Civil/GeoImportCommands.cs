/*
 * Adds an orthophoto: an image name, exactly four corner points, an opacity and an optional
 * storey.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Bringing the map in: an orthophoto laid on the plan.</summary>
public static class GeoImportCommands
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("addOrthophoto", "Orthophoto", (ctx, a) =>
        {
            string image = ((string?)a["image"])?.Trim() is { Length: > 0 } i ? i : throw new CommandException("Which picture? (image)");
            var corners = Args.Points(a);
            if (corners.Count != 4) throw new CommandException("An orthophoto lies over four corners.");
            // Opacity defaults to 1 and is clamped to between 0.05 and 1, so asking for 0 stores
            // 0.05.
            var attrs = new JsonObject
            {
                ["image"] = image, ["corners"] = Terrains.ContourJson(corners),
                ["opacity"] = Math.Clamp(Json.Number(a["opacity"]) ?? 1, 0.05, 1),
            };
            var e = new Entity(ctx.NewId(), Orthophotos.Class, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "Orthophoto", attrs);
            ctx.Add(e);
            // Without a storeyId the orthophoto is added but not placed in any storey.
            if ((string?)a["storeyId"] is { } storey) Spatial.Contain(ctx, storey, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });
    }
}
