using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Reading a request's arguments.</summary>
public static class Args
{
    /// <summary>The element ids a request names in "ids".</summary>
    public static IReadOnlyList<string> Ids(JsonObject a) =>
        a["ids"] is JsonArray ids
            ? [.. ids.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>()]
            : [];

    /// <summary>A point given as two numbers under its keys.</summary>
    public static Vec2 Point(JsonObject a, string xKey, string yKey) =>
        Json.Number(a[xKey]) is { } x && Json.Number(a[yKey]) is { } y
            ? new Vec2(x, y)
            : throw new CommandException($"Where? Give {xKey} and {yKey} as numbers.");

    /// <summary>A point given as [x, y].</summary>
    public static Vec2 PointOf(JsonNode? n) => TryPoint(n) ?? throw new CommandException("A point is [x, y].");

    /// <summary>A point given as [x, y], or null where it is not one.</summary>
    public static Vec2? TryPoint(JsonNode? n) =>
        n is JsonArray { Count: >= 2 } p && Json.Number(p[0]) is { } x && Json.Number(p[1]) is { } y ? new Vec2(x, y) : null;

    /// <summary>The points a request draws: "points" as [[x, y], …], or x1, y1, x2, y2, … .</summary>
    public static IReadOnlyList<Vec2> Points(JsonObject a)
    {
        if (a["points"] is JsonArray pts) return [.. pts.Select(PointOf)];
        var list = new List<Vec2>();
        for (int i = 1; a[$"x{i}"] is not null; i++) list.Add(Point(a, $"x{i}", $"y{i}"));
        if (list.Count == 0) throw new CommandException("Which points? [[x, y], …]");
        return list;
    }

    /// <summary>Points as stored, [[x, y], …]; none where there is no list.</summary>
    public static IReadOnlyList<Vec2> StoredPoints(JsonNode? n) =>
        n is JsonArray pts ? [.. pts.OfType<JsonArray>().Where(p => p.Count >= 2).Select(PointOf)] : [];

    /// <summary>A corner style by its name; null where none is given.</summary>
    public static JoinStyle? JoinStyle(JsonNode? n) => (string?)n switch
    {
        null => null,
        var s when Enum.TryParse<Platform.JoinStyle>(s, true, out var style) => style,
        var s => throw new CommandException($"„{s}” is no corner style: standard, butt or mitre."),
    };
}
