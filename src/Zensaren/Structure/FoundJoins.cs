using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Joins the members an import made to what they meet: one's end on another's end joins them there, an
/// end within another's footprint joins it to that one's path; walls and the like are met by their bands.</summary>
public static class FoundJoins
{
    public static void Make(IEdit edit, IPathElements paths, List<string> ids, IDictionary<string, IReadOnlyList<Vec2>> footprints,
        double tolerance, JoinStyle? style)
    {
        var m = edit.Model;
        var members = ids.Select(m.Get).OfType<Entity>().Where(e => e.Attrs["start"] is not null && e.Attrs["end"] is not null).ToList();
        // What can be met: the members made, each with its ends and footprint, then the path elements in the model.
        var met = members.Select(e => (E: e, A: Place.Point(e, "start"), B: Place.Point(e, "end"),
                Foot: footprints.TryGetValue(e.Id, out var f) ? f : Bands.Of(Beams.SpanOf(m, e).Curve, Beams.Spec(m, e).Section.Width)))
            .Concat(m.Entities.Where(e => !ids.Contains(e.Id) && paths.Is(e)).Select(e =>
            {
                var (a, b) = paths.Axis(m, e);
                var (from, to) = paths.Width(m, e);
                var n = (b - a).Normalized().Perp;
                return (E: e, A: a, B: b, Foot: (IReadOnlyList<Vec2>)[a + n * from, b + n * from, b + n * to, a + n * to]);
            })).ToList();
        var joined = new HashSet<(string, string)>(m.Relations.Where(r => r.Kind == Joins.Kind).Select(r => (r.Relating, r.Related[0])));
        foreach (var e in members)
            foreach (var (end, at) in new[] { (Place.Point(e, "start"), "ATSTART"), (Place.Point(e, "end"), "ATEND") })
                foreach (var o in met.Where(o => o.E.Id != e.Id && !joined.Contains((e.Id, o.E.Id)) && !joined.Contains((o.E.Id, e.Id))))
                {
                    var there = (end - o.A).Length <= tolerance ? "ATSTART" : (end - o.B).Length <= tolerance ? "ATEND"
                        : Polygon2.Contains(o.Foot, end) ? "ATPATH" : null;
                    if (there is null) continue;
                    edit.AddRelation(Joins.Make(edit, e.Id, at, o.E.Id, there, style ?? JoinStyle.Standard));
                    joined.Add((e.Id, o.E.Id));
                }
    }
}
