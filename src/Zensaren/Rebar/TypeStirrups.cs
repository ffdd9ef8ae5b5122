using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

/// <summary>
/// The ties a beam or column type lays along each of its members: closed loops round a rectangular section,
/// inside the cover, at the type's step from end to end (a beam along its span, a column up its height).
/// </summary>
public static class TypeStirrups
{
    /// <summary>One tie: its corners (the first, then along A, then across, then along B from the first) and its sides.</summary>
    public sealed record Loop(IReadOnlyList<Vec3> Corners, double A, double B);

    /// <summary>A member's ties: their spec, the stations along the member, and the loops at a station.</summary>
    public sealed record Set(StirrupSpec Spec, IEnumerable<double> Stations, Func<double, IEnumerable<Loop>> At)
    {
        public IEnumerable<Loop> LoopsAt(double station) => At(station);
    }

    public static StirrupSpec? SpecOf(IModelView m, Entity e) =>
        m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } type ? StirrupSpec.Of(type) : null;

    public static int HighestMark(IModelView m, string partition) => m.OfClass("IfcBeamType").Concat(m.OfClass("IfcColumnType"))
        .Where(t => (t.Str(Rebars.StirrupsPartitionKey)?.Trim() ?? "") == partition)
        .Select(t => StirrupSpec.Of(t) is { Enabled: true } s ? s.Mark : 0).DefaultIfEmpty(0).Max();

    /// <summary>The members a type may lay bars in: beams and columns.</summary>
    public static IEnumerable<Entity> Members(IModelView m) => m.OfClass("IfcBeam").Concat(m.OfClass("IfcColumn"));

    public static Set? Of(IModelView m, Entity e)
    {
        if (SpecOf(m, e) is not { Enabled: true } spec) return null;
        // The loop runs through the tie's centre: the cover and half the tie in from each face.
        var inset = spec.Cover + spec.Diameter / 2;
        if (e.Class == "IfcColumn")
        {
            var (section, _, height) = Columns.Spec(m, e);
            var (a, b) = (section.Width - 2 * inset, section.Depth - 2 * inset);
            if (section.Kind != "rectangle" || a <= 0 || b <= 0 || height <= 2 * spec.Cover) return null;
            var r = e.Num("rotation") * Math.PI / 180;
            var (u, v) = (new Vec2(Math.Cos(r), Math.Sin(r)), new Vec2(-Math.Sin(r), Math.Cos(r)));
            var at = Args.PointOf(e.Attrs["at"]);
            var z0 = Spatial.Base(m, e) + spec.Cover;
            var o = at - u * (a / 2) - v * (b / 2);
            return new Set(spec, Runs.Positions(height - 2 * spec.Cover, spec.Step, null),
                s => [new Loop([o.At(z0 + s), (o + u * a).At(z0 + s), (o + u * a + v * b).At(z0 + s), (o + v * b).At(z0 + s)], a, b)]);
        }
        if (Beams.Frame(e, m) is not { Empty: false } span || span.Curve.IsArc) return null;
        var sec = Beams.Spec(m, e).Section;
        var (w, d) = (sec.Width - 2 * inset, sec.Depth - 2 * inset);
        if (sec.Kind != "rectangle" || w <= 0 || d <= 0) return null;
        var t = (span.End - span.Start).Normalized();
        var across = t.Perp;
        var bottom = Beams.Top(m, e) - sec.Depth + inset;
        var length = span.Curve.Length;
        return new Set(spec, Runs.Positions(length - 2 * spec.Cover, spec.Step, null).Select(s => s + spec.Cover),
            s =>
            {
                var o = span.Start + t * s - across * (w / 2);
                return [new Loop([o.At(bottom), (o + across * w).At(bottom), (o + across * w).At(bottom + d), o.At(bottom + d)], w, d)];
            });
    }

    public static IEnumerable<RebarSchedule.Entry> Entries(IModelView m) => Owned(m).Select(x => x.Entry);

    /// <summary>Each member's ties as a schedule row: as many as its stations, each its loop's length.</summary>
    public static IEnumerable<(Entity Element, RebarSchedule.Entry Entry)> Owned(IModelView m)
    {
        foreach (var e in Members(m))
            if (Of(m, e) is { } set && set.Stations.Any())
            {
                var loop = set.LoopsAt(set.Stations.First()).First();
                var partition = m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Str(Rebars.StirrupsPartitionKey)?.Trim() ?? "";
                yield return (e, new RebarSchedule.Entry(set.Spec.Mark, set.Spec.Diameter, "Stirrup", set.Stations.Count(),
                    2 * (loop.A + loop.B), true, partition));
            }
    }
}
