using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>The shapes users define, kept by their code ("user:&lt;code&gt;"), and the dimensions a schedule lists.</summary>
public static class RebarShapeData
{
    private static readonly ConcurrentDictionary<string, RebarShapes.ShapeDef> Users = new();

    public static RebarShapes.ShapeDef? Find(string shape) => Users.GetValueOrDefault(shape);

    /// <summary>Keeps a user shape: {code, standard?, label?, params: [{key, default}], vertices: [[x, y], …]},
    /// each coordinate a number or a dimension's key.</summary>
    public static void Register(JsonObject d)
    {
        var code = ((string?)d["code"])?.Trim();
        if (string.IsNullOrEmpty(code)) throw new CommandException("A shape needs its code.");
        var pars = (d["params"] as JsonArray)?.OfType<JsonObject>()
            .Select(p => new RebarShapes.Param((string?)p["key"] ?? throw new CommandException("A dimension needs its key."), Json.Number(p["default"]) ?? 0)).ToList() ?? [];
        if (d["vertices"] is not JsonArray { Count: >= 2 } vs) throw new CommandException("A shape needs two vertices at least.");
        var corners = vs.Select(v => v is JsonArray { Count: 2 } xy ? (X: xy[0], Y: xy[1]) : throw new CommandException("A vertex is [x, y].")).ToList();
        foreach (var n in corners.SelectMany(c => new[] { c.X, c.Y }))
            if (Json.Number(n) is null && !pars.Any(p => p.Key == (string?)n)) throw new CommandException($"„{n}” is not a dimension of the shape.");
        double V(RebarSpec s, JsonNode? n) => Json.Number(n) ?? s[(string)n!];
        Users["user:" + code] = new("user:" + code, (string?)d["label"] ?? code, pars, 0.012,
            s => [.. corners.Select(c => new Vec2(V(s, c.X), V(s, c.Y)))]);
    }

    /// <summary>The dimensions a schedule lists for a bar, in its shape's order: each in millimetres.</summary>
    public static IReadOnlyList<(string Key, double Mm)> Dims(RebarSpec s) =>
        [.. RebarShapes.Def(s.Shape).Params.Select(p => (p.Key, Math.Round(s[p.Key] * 1000)))];
}
