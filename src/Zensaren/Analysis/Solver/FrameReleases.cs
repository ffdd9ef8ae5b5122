using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Which bar ends turn freely. By default a beam's end on a column is pinned (free to turn about
/// both axes across the bar, held in torsion), as a plain connection is; a member's own
/// <c>analysisReleases</c> ({i, j}: "pinned", "fixed" or six flags) overrides that, and an axial
/// member (<c>analysisAxial</c>) is pinned at both its ends.
/// </summary>
public static class FrameReleases
{
    public const string Key = "analysisReleases";
    public const string AxialKey = "analysisAxial";

    private static readonly bool[] Pinned = [false, false, false, false, true, true];

    /// <summary>An end's degrees from what the member says: "pinned", "fixed" or six flags; null for anything else.</summary>
    public static bool[]? Read(JsonNode? n) => n switch
    {
        JsonValue v when (string?)v == "pinned" => (bool[])Pinned.Clone(),
        JsonValue v when (string?)v == "fixed" => new bool[6],
        JsonArray a when a.Count == 6 && a.All(x => x is JsonValue b && b.TryGetValue(out bool _)) => [.. a.Select(x => (bool)x!)],
        _ => null,
    };

    public static ISet<string> AxialMembers(AnalyticalModel model, IModelView m) =>
        model.Frames.Select(f => f.Source.SourceId).Where(id => m.Get(id)?.Bool(AxialKey) == true).ToHashSet();

    public static Dictionary<AFrame, EndReleases> Of(AnalyticalModel model, IModelView m)
    {
        var axial = AxialMembers(model, m);
        var columnJoints = model.Frames.Where(f => f.Source.Kind == "column").SelectMany(f => new[] { f.I, f.J }).ToHashSet();
        var result = new Dictionary<AFrame, EndReleases>();
        foreach (var group in model.Frames.GroupBy(f => f.Source.SourceId))
        {
            var pieces = group.OrderBy(f => f.Piece).ToList();
            var (first, last) = (pieces[0], pieces[^1]);
            var own = m.Get(group.Key)?.Attrs[Key] as JsonObject;
            bool[]? i = null, j = null;
            string source = "";
            if (axial.Contains(group.Key))
            {
                (i, j, source) = (Pinned, Pinned, "pinned: an axial member");
            }
            else if (first.Source.Kind == "beam")
            {
                if (columnJoints.Contains(first.I)) (i, source) = (Pinned, "pinned: a beam's end on a column");
                if (columnJoints.Contains(last.J)) (j, source) = (Pinned, "pinned: a beam's end on a column");
            }
            if (own is not null)
            {
                if (Read(own["i"]) is { } oi) (i, source) = (oi, "set on the member");
                if (Read(own["j"]) is { } oj) (j, source) = (oj, "set on the member");
            }
            if (i is { } ri && ri.Any(x => x))
                result[first] = new EndReleases((bool[])ri.Clone(), result.GetValueOrDefault(first)?.J ?? new bool[6], source);
            if (j is { } rj && rj.Any(x => x))
                result[last] = new EndReleases(result.GetValueOrDefault(last)?.I ?? new bool[6], (bool[])rj.Clone(), source);
        }
        return result;
    }
}
