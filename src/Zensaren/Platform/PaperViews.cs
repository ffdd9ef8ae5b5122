using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A sheet's paper seen as a view: what is drawn on it is in paper millimetres, and the views
/// placed on it (its <c>viewports</c>: <c>{id, viewId, at}</c>, or <c>{id, content}</c> for what is
/// not a view's drawing) are its placements.</summary>
public static class PaperViews
{
    public const string SheetClass = "ZensarenSheet";

    /// <summary>A place on a sheet: its id, the view it shows (none for content) and where its centre stands on the paper.</summary>
    public sealed record Viewport(string Id, string? ViewId, Vec2 At);

    /// <summary>What stands in a viewport: a view's drawing, or content that is not one.</summary>
    public sealed record Placement(bool Content, Viewport Viewport, Views.Drawn? Drawing);

    /// <summary>Whether the element is a sheet's paper.</summary>
    public static bool Is(Entity e) => e.Class == SheetClass;

    /// <summary>The sheet a view is: the paper itself, or the sheet one of whose viewports shows the view.</summary>
    public static Entity? SheetOf(IModelView m, Entity view) =>
        Is(view) ? view : m.OfClass(SheetClass).FirstOrDefault(s => ViewportsOf(s).Any(v => v.ViewId == view.Id));

    public static IEnumerable<Viewport> ViewportsOf(Entity sheet) =>
        (sheet.Attrs["viewports"] as JsonArray ?? []).OfType<JsonObject>().Select((v, i) => new Viewport(
            (string?)v["id"] ?? $"{sheet.Id}:{i}", (string?)v["viewId"], Args.TryPoint(v["at"]) ?? default));

    /// <summary>The sheet's viewports, each view's one drawn; a view that is gone or not drawn as line-work stands as content.</summary>
    public static IEnumerable<Placement> Placements(IQueryContext q, Entity sheet)
    {
        foreach (var vp in ViewportsOf(sheet))
        {
            var view = vp.ViewId is { } id ? Views.Find(q.Model, id) : null;
            Views.Drawn? drawn = null;
            if (view is not null && view.Str("kind") != "3d" && !Is(view))
                try { drawn = Views.Render(q, view); }
                catch (CommandException) { }
            yield return new Placement(drawn is null, vp, drawn);
        }
    }

    /// <summary>A text on paper with its fields filled: <c>{name}</c> and <c>{number}</c> of the sheet, <c>{scale}</c>, <c>{date}</c>.</summary>
    public static string Fill(ViewContext c, string text) => text
        .Replace("{name}", c.View.Name)
        .Replace("{number}", c.View.Str("number") ?? "")
        .Replace("{scale}", "1:" + c.Scale.ToString("0", CultureInfo.InvariantCulture))
        .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>A paper point in the view's frame, the paper canted by <paramref name="cant"/> degrees; <see cref="ToPaper"/> back.</summary>
    public static Vec2 ToView(Vec2 p, double cant) => Turn(p, -cant);

    public static Vec2 ToPaper(Vec2 p, double cant) => Turn(p, cant);

    private static Vec2 Turn(Vec2 p, double deg)
    {
        double r = deg * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
        return new Vec2(p.X * c - p.Y * s, p.X * s + p.Y * c);
    }
}
