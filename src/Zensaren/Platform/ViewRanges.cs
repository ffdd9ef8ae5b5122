using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>How a plan's view range is read: its default, its edges as heights, and what is wrong with it.</summary>
public static class ViewRanges
{
    /// <summary>A view range resolved to absolute heights: the cut plane, the top and bottom of what is
    /// shown, and the depth seen below the bottom.</summary>
    public sealed record Resolved(double Cut, double Top, double Bottom, double Depth);

    /// <summary>The range a plan has when none is set: up to the storey above, down to its own level,
    /// or down to the cut where the cut lies below that level.</summary>
    public static ViewRange Default(double cut) =>
        new(new RangeEdge("above", 0), new RangeEdge("self", Math.Min(0, cut)), new RangeEdge("self", Math.Min(0, cut)));

    /// <summary>The height of an edge seen from <paramref name="storey"/>.</summary>
    public static double Height(IModelView m, Entity? storey, RangeEdge edge)
    {
        var self = storey?.Num("elevation") ?? 0;
        var storeys = Spatial.Storeys(m).ToList();
        double at = edge.Level switch
        {
            "self" => self,
            // With no storey above, the storey's own height (3 m where it has none) stands in.
            "above" => storeys.Where(s => s.Num("elevation") > self + 1e-6).Select(s => (double?)s.Num("elevation")).FirstOrDefault()
                       ?? self + (storey?.NumOrNull("height") ?? 3),
            "below" => storeys.Where(s => s.Num("elevation") < self - 1e-6).Select(s => (double?)s.Num("elevation")).LastOrDefault()
                       ?? self - 3,
            var id => m.Get(id) is { Class: Spatial.Storey } other ? other.Num("elevation") : self,
        };
        return at + edge.Offset;
    }

    /// <summary>What is wrong with a resolved range, in words; none when it reads top to depth.</summary>
    public static IEnumerable<string> Problems(Resolved r)
    {
        if (r.Cut > r.Top + 1e-9) yield return "The cut plane lies above the top of the range.";
        if (r.Bottom > r.Cut + 1e-9) yield return "The bottom of the range lies above the cut plane.";
        if (r.Depth > r.Bottom + 1e-9) yield return "The view depth lies above the bottom of the range.";
    }
}
