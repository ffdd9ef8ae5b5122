using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A section's line in plan: the points it runs through (<c>line</c>), the side it looks to
/// (left of its run, or right where it is <c>flip</c>ped) and how deep it sees (<c>depth</c>).</summary>
public static class SectionPaths
{
    /// <summary>How far a section sees beyond its line where it does not say.</summary>
    public const double DefaultDepth = 50;

    /// <summary>One straight piece of a section's line.</summary>
    public sealed record Piece(Vec2 A, Vec2 B)
    {
        public double Length => (B - A).Length;
    }

    /// <summary>Writes the line, flip and depth that the arguments give into a section's attributes.
    /// A new section must be given its line.</summary>
    public static void Set(IModelView m, IServices services, JsonObject attrs, JsonObject args, bool creating)
    {
        var given = args["line"] ?? args["points"];
        if (given is null && creating) throw new CommandException("A section needs its line: two points or more ([[x, y], ...]).");
        if (given is not null)
        {
            var points = (given as JsonArray ?? throw new CommandException("A section's line is a list of points ([[x, y], ...]).")).Select(Args.TryPoint).ToList();
            if (points.Any(p => p is null)) throw new CommandException("A section's line is a list of points ([[x, y], ...]).");
            var line = points.Select(p => p!.Value).ToList();
            if (line.Count < 2 || Pieces(line).Count < line.Count - 1) throw new CommandException("A section's line runs through two points or more, each apart from the last.");
            attrs["line"] = new JsonArray([.. line.Select(p => (JsonNode)new JsonArray(p.X, p.Y))]);
        }
        if (args["flip"] is JsonValue f && f.TryGetValue(out bool flip))
        {
            if (flip) attrs["flip"] = true; else attrs.Remove("flip");
        }
        if (args.ContainsKey("depth"))
        {
            if (Json.Number(args["depth"]) is { } depth && depth > 0) attrs["depth"] = depth;
            else if (args["depth"] is null) attrs.Remove("depth");
            else throw new CommandException("A section's depth is a length above 0.");
        }
    }

    /// <summary>A section's line, the way it looks (a unit vector in plan), how deep it sees, the
    /// element it goes across and whether it is flipped; no line for a view that is not a section.</summary>
    public static (List<Vec2>? Path, Vec2 Look, double Depth, string? Across, bool Flip) Resolve(IModelView m, IServices? services, Entity view)
    {
        var line = LineOf(view);
        return (line?.Path, line?.Look ?? default, view.NumOrNull("depth") ?? DefaultDepth, view.Str("across"), view.Bool("flip"));
    }

    /// <summary>A section's line and the way it looks: to the left of its first piece, or to the right where flipped.</summary>
    public static (List<Vec2> Path, Vec2 Look)? LineOf(Entity view)
    {
        if (view.Str("kind") != "section" || view.Attrs["line"] is not JsonArray pts) return null;
        var path = pts.Select(Args.TryPoint).OfType<Vec2>().ToList();
        var pieces = Pieces(path);
        if (pieces.Count == 0) return null;
        var run = (pieces[0].B - pieces[0].A).Normalized();
        return (path, view.Bool("flip") ? -run.Perp : run.Perp);
    }

    /// <summary>The straight pieces of a line, leaving out those of no length.</summary>
    public static List<Piece> Pieces(List<Vec2> path) =>
        [.. path.Zip(path.Skip(1), (a, b) => new Piece(a, b)).Where(p => p.Length > 1e-9)];
}
