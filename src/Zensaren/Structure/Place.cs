using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System;

namespace Zensaren.Structure;

/// <summary>
/// Helpers the structural elements share: points read from attributes, the level an element
/// stands on, outlines put in place, and the type an occurrence takes.
/// </summary>
internal static class Place
{
    /// <summary>An attribute that is a pair of numbers, as a point; missing or malformed reads as 0, 0.</summary>
    public static Vec2 Point(Entity e, string key = "at")
        => e.Attrs[key] is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is double x && Json.Number(a[1]) is double y
            ? new Vec2(x, y) : default;

    /// <summary>
    /// A point as a two-number array, the same form Point reads back.
    /// </summary>
    public static JsonArray Json2(Vec2 p) => new(p.X, p.Y);

    /// <summary>
    /// The level an element stands on, in metres: the storey's elevation, plus a footing's own
    /// <c>offset</c>.
    /// </summary>
    public static double Elevation(IModelView m, Entity e)
        => (Spatial.StoreyOf(m, e.Id)?.Num("elevation", 0) ?? 0) + (e.Class == "IfcFooting" ? e.Num("offset", 0) : 0);

    /// <summary>
    /// A storey without a height, or no storey at all, counts as 3 metres tall.
    /// </summary>
    public static double StoreyHeight(IModelView m, Entity e) => Spatial.StoreyOf(m, e.Id)?.Num("height", 3.0) ?? 3.0;

    /// <summary>A local outline in place: rotated by <paramref name="rotation"/> degrees about its origin, then moved to <paramref name="at"/>.</summary>
    public static Vec2[] Placed(IEnumerable<Vec2> outline, Vec2 at, double rotation)
    {
        // Degrees to radians once; the same sine and cosine serve every point of the outline.
        var (s, co) = (Math.Sin(rotation * Math.PI / 180.0), Math.Cos(rotation * Math.PI / 180.0));
        // A standard rotation about the local origin, then a move: for 90 degrees, local (1, 0)
        // lands at (at.X, at.Y + 1).
        return outline.Select(p => new Vec2(at.X + p.X * co - p.Y * s, at.Y + p.X * s + p.Y * co)).ToArray();
    }

    /// <summary>
    /// Without a storeyId the first storey is taken; Spatial.Require decides what happens when
    /// there is none.
    /// </summary>
    public static Entity Storey(ICommandContext ctx, JsonObject a)
        => Spatial.Require(ctx.Model, (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");

    public static Vec2 P(JsonObject a, string x, string y) => Args.Point(a, x, y);

    public static Entity TypeOf(IModelView m, string id) => Types.Of(m, id);

    /// <summary>
    /// The type for a new occurrence: the one it names, or the first that fits (and answers
    /// <paramref name="fits"/>), or a fresh one from <paramref name="make"/>.
    /// </summary>
    public static Entity TypeFor(ICommandContext ctx, JsonObject a, string typeClass, Func<Entity> make, Func<Entity, bool>? fits = null)
    {
        // A named type must exist, be of the asked class and fit, or the command fails rather than
        // falling back to another type.
        if ((string?)a["typeId"] is { } id)
        {
            var given = ctx.Model.Get(id);
            return given is not null && given.Class == typeClass && (fits is null || fits(given))
                ? given : throw new CommandException($"There is no such {typeClass}.");
        }
        // Without a name, the first existing type that fits is reused, so repeated commands share
        // one type instead of making a new one each time.
        return ctx.Model.OfClass(typeClass).FirstOrDefault(t => fits is null || fits(t)) ?? make();
    }
}
