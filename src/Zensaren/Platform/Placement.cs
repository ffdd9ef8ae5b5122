using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The engine's move and copy: each element goes to the module placement that handles it; the
/// helpers here carry an element's own points and make a copy of it with what it hosts.
/// </summary>
public static class Placement
{
    /// <summary>Keys that hold one plan point, lists of plan points, and angles in degrees.</summary>
    private static readonly string[] PointKeys = ["start", "end", "at", "origin"], ListKeys = ["contour", "points", "path"], AngleKeys = ["angle", "rotation"];

    /// <summary><c>move {ids, by, angle?, about?, mirror?, copy?}</c>: a shift by [dx, dy], a turn of
    /// angle degrees about the point (the origin where none is given), a mirror about the line
    /// through that point (true: the vertical; a number: the line's angle in degrees); with copy,
    /// copies are carried and the originals stay. Gives the ids moved or made.</summary>
    public static JsonNode Move(ICommandContext ctx, JsonObject a)
    {
        var ids = Args.Ids(a).Distinct().ToList();
        if (ids.Count == 0) throw new CommandException("Which elements? (ids)");
        var by = a["by"] is null ? default : Args.PointOf(a["by"]);
        double turn = (Json.Number(a["angle"]) ?? 0) * Math.PI / 180;
        var about = a["about"] is null ? default : Args.PointOf(a["about"]);
        double? axis = a["mirror"] switch
        {
            JsonValue v when v.TryGetValue<bool>(out var on) => on ? 90 : null,
            { } n => Json.Number(n) ?? throw new CommandException("A mirror is true or the mirror line's angle in degrees."),
            null => null,
        };
        bool copy = a["copy"] is JsonValue c && c.TryGetValue<bool>(out var yes) && yes;
        if (by.Length < 1e-12 && Math.Abs(turn) < 1e-12 && axis is null && !copy)
            throw new CommandException("The move goes nowhere: give by, angle or mirror.");
        var t = Placement2D.Of(by, turn, about, axis is not null, (axis ?? 0) * Math.PI / 180);
        var placements = ctx.Services.All<IElementPlacement>();
        var moving = ids.ToHashSet();
        var done = new JsonArray();
        foreach (var id in ids)
        {
            var e = ctx.Model.Get(id) ?? throw new CommandException($"There is no {id}.");
            var p = placements.FirstOrDefault(x => x.Handles(e)) ?? throw new CommandException($"„{e.Name}” ({e.Class}) is not moved here.");
            if (copy) done.Add(p.Copy(ctx, e, t));
            else { p.Transform(ctx, ctx.Model.Get(id)!, t, moving); done.Add(id); }
        }
        return new JsonObject { ["ids"] = done };
    }

    /// <summary>The element's own points carried through the placement: its ends, its point, its
    /// outline, its angle; a mirror turns its arcs the other way.</summary>
    public static JsonObject Carried(Entity e, Placement2D t)
    {
        var a = e.CloneAttrs();
        foreach (var key in PointKeys)
            if (a[key] is JsonArray { Count: >= 2 } p) a[key] = J(t.Point(Args.PointOf(p)));
        foreach (var key in ListKeys)
            if (a[key] is JsonArray list && list.All(x => x is JsonArray { Count: >= 2 }))
                a[key] = new JsonArray([.. list.Select(x => (JsonNode)J(t.Point(Args.PointOf(x))))]);
        foreach (var key in AngleKeys)
            if (Json.Number(a[key]) is { } deg) a[key] = t.Angle(deg * Math.PI / 180) * 180 / Math.PI;
        if (t.Mirrored)
        {
            if (Json.Number(a["arc"]) is { } rise) a["arc"] = -rise;
            if (a["arcs"] is JsonArray arcs) a["arcs"] = new JsonArray([.. arcs.Select(x => (JsonNode?)(Json.Number(x) is { } r ? -r : null))]);
        }
        return a;
    }

    /// <summary>Moves the element's own points; what it hosts rides along by its place on it.</summary>
    public static void Own(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving) =>
        ctx.Replace(e.With(attrs: Carried(e, t)));

    /// <summary>A copy of the element carried through the placement, in its storey, of its type, with
    /// copies of the openings that void it and the doors and windows that fill them.</summary>
    public static string DeepCopy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var m = ctx.Model;
        var copy = new Entity(ctx.NewId(), e.Class, e.Name, Carried(e, t), e.PredefinedType);
        ctx.Add(copy);
        if (Spatial.StoreyOf(m, e.Id) is { } storey && storey.Id != e.Id) Spatial.Contain(ctx, storey.Id, copy.Id);
        // The copy is of the original's type and materials; what the original is joined to, it is not.
        foreach (var r in m.Relations.Where(r => r.Related.Contains(e.Id) && r.Kind is not (Spatial.Contains or Assemblies.Aggregates or "IfcRelVoidsElement" or "IfcRelFillsElement")
                                               && !r.Kind.StartsWith("IfcRelConnects", StringComparison.Ordinal)).ToList())
            ctx.ReplaceRelation(r with { Related = [.. r.Related, copy.Id] });
        foreach (var r in m.Relations.Where(r => r.Relating == e.Id && r.Kind is "IfcRelVoidsElement" or "IfcRelFillsElement").ToList())
        {
            var hosted = r.Related.Where(id => m.Get(id) is not null).Select(id => DeepCopy(ctx, m.Get(id)!, t)).ToList();
            ctx.AddRelation(new Relation(ctx.NewId(), r.Kind, copy.Id, hosted, r.Attrs?.DeepClone() as JsonObject));
        }
        return copy.Id;
    }

    private static JsonArray J(Vec2 p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));
}
