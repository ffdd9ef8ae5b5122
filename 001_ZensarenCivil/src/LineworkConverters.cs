using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The converters that turn a line on a plan into site elements: a ditch, a path or a
/// retaining wall along it.</summary>
public static class LineworkConverters
{
    private static readonly string[] Plan = ["plan"];

    public static readonly LineworkConverter Ditch = new("ditches", "Ditch", "site", "open", Plan,
        [new("depth", "Depth", "length", 0.5), new("bottomWidth", "Bottom width", "length", 0.4)],
        (q, v, s, o) => Along(s, o, "addDitch", "A ditch"), "A ditch along the line.");

    public static readonly LineworkConverter Path = new("paths", "Path", "site", "open", Plan,
        [new("width", "Width", "length", 1.5)],
        (q, v, s, o) => Along(s, o, "addPath", "A path"), "A path along the line.");

    public static readonly LineworkConverter Wall = new("retainingWalls", "Retaining wall", "site", "open", Plan,
        [new("height", "Height over the high ground", "length", 1.0), new("thickness", "Thickness", "length", 0.3)],
        (q, v, s, o) => Along(s, o, "addRetainingWall", "A retaining wall"), "A retaining wall along the line.");

    // One element along the whole line, with the chosen options.
    private static IReadOnlyList<TableStep> Along(LineworkShape s, JsonObject o, string command, string what)
    {
        var pts = s.Closed && s.Points.Count > 2 ? [.. s.Points, s.Points[0]] : s.Points.ToList();
        if (pts.Count < 2) throw new CommandException("It has no length.");
        var args = new JsonObject { ["points"] = Terrains.ContourJson(pts) };
        foreach (var (key, value) in o) if (Json.Number(value) is { } n) args[key] = n;
        double length = Enumerable.Range(0, pts.Count - 1).Sum(i => (pts[i + 1] - pts[i]).Length);
        return [new TableStep(command, args, $"{what} {Math.Round(length, 3)} m long")];
    }

    public static void Register(IModuleRegistry r)
    {
        foreach (var c in new[] { Ditch, Path, Wall }) r.Service(c);
    }
}
