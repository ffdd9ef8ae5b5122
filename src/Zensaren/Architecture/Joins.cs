using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Walls joined at their ends: an IfcRelConnectsPathElements relation, its attrs saying where on
/// each wall (ATSTART, ATEND, ATPATH) and in which style. At a standard corner the relating wall runs
/// through to the other's outer face and the related one stops at its inner face; a butt turns that
/// round; a mitre stops both on the corner's axis point. A wall whose end meets another's path stops
/// at its face.
/// </summary>
public static class Joins
{
    public const string Kind = "IfcRelConnectsPathElements";

    /// <summary>The two elements' sides of a join: where each is joined and whether it runs through.</summary>
    public sealed record Side(Connection Connection, bool RunsThrough);

    public sealed record Join(JoinKind Kind, Side A, Side B, JoinStyle Style, Vec2 Point);

    public static IEnumerable<Relation> Of(IModelView m, string id) =>
        m.RelationsOf(id).Where(r => r.Kind == Kind);

    public static string Other(Relation r, string id) => r.Relating == id ? r.Related[0] : r.Relating;

    private static Connection ConnectionOf(string? s) => s switch { "ATSTART" => Connection.Start, "ATEND" => Connection.End, _ => Connection.Path };

    /// <summary>Joins two walls at the ends given (ATSTART, ATEND or ATPATH).</summary>
    public static Relation Make(IEdit edit, string relating, string atRelating, string related, string atRelated, JoinStyle style) =>
        new(edit.NewId(), Kind, relating, [related], new JsonObject
        {
            ["relatingConnection"] = atRelating, ["relatedConnection"] = atRelated, ["style"] = style.ToString().ToLowerInvariant(),
        });

    /// <summary>What the join is, or null (with the reason) when the two axes never meet.</summary>
    public static Join? Compute(IModelView m, Relation r, IPathElements paths, ref string? reason, JoinStyle? style)
    {
        if (m.Get(r.Relating) is not { } a || r.Related.Count == 0 || m.Get(r.Related[0]) is not { } b || !paths.Is(a) || !paths.Is(b)) return null;
        var (a0, a1) = paths.Axis(m, a);
        var (b0, b1) = paths.Axis(m, b);
        Vec2 da = a1 - a0, db = b1 - b0;
        double cross = Vec2.Cross(da, db);
        if (Math.Abs(cross) < 1e-9 * Math.Max(1, da.Length * db.Length)) { reason = $"„{a.Name}” and „{b.Name}” run parallel: they do not meet at a corner."; return null; }
        var point = a0 + da * (Vec2.Cross(b0 - a0, db) / cross);
        var ca = ConnectionOf((string?)r.Attrs?["relatingConnection"]);
        var cb = ConnectionOf((string?)r.Attrs?["relatedConnection"]);
        var s = style ?? Args.JoinStyle(r.Attrs?["style"]) ?? JoinStyle.Standard;
        var kind = ca == Connection.Path && cb == Connection.Path ? JoinKind.X : ca == Connection.Path || cb == Connection.Path ? JoinKind.T : JoinKind.L;
        bool aThrough = kind == JoinKind.L && s == JoinStyle.Standard, bThrough = kind == JoinKind.L && s == JoinStyle.Butt;
        return new Join(kind, new Side(ca, aThrough), new Side(cb, bThrough), s, point);
    }

    /// <summary>Whether the element's end (0 start, 1 end) is settled at a joint node, where more walls
    /// meet than a corner's two, its place worked out by <see cref="EndsOf"/> alone.</summary>
    public static bool IsNode(IModelView m, Entity e, int at) =>
        Of(m, e.Id).Count(r => ConnectionOf((string?)r.Attrs?[r.Relating == e.Id ? "relatingConnection" : "relatedConnection"]) == (at == 0 ? Connection.Start : Connection.End)) > 1;

    /// <summary>Where each end of the element stops at the joins there, and how it is cut; null for an
    /// end that is not joined. A join that cannot be made is told in the problems.</summary>
    public static (Vec2 End, EndCut Cut)?[] EndsOf(IModelView m, Entity e, IPathElements paths, List<string> problems)
    {
        var ends = new (Vec2 End, EndCut Cut)?[2];
        var (s, t) = paths.Axis(m, e);
        var dir = (t - s).Normalized();
        foreach (var r in Of(m, e.Id))
        {
            string? reason = null;
            if (Compute(m, r, paths, ref reason, null) is not { } join)
            {
                if (reason != null) problems.Add(reason);
                continue;
            }
            var mine = r.Relating == e.Id ? join.A : join.B;
            int at = mine.Connection switch { Connection.Start => 0, Connection.End => 1, _ => -1 };
            if (at < 0 || ends[at] != null || m.Get(Other(r, e.Id)) is not { } other) continue;
            var (o0, o1) = paths.Axis(m, other);
            var od = (o1 - o0).Normalized();
            var (from, to) = paths.Width(m, other);
            // A wall moved away from the one it was joined to keeps its own end.
            if (Polyline2.SegmentDistance(at == 0 ? s : t, o0, o1) > to - from + 0.01)
            {
                problems.Add($"The end of „{e.Name}” no longer meets „{other.Name}”: it is left as drawn.");
                continue;
            }
            // Where this axis crosses a line along the other's, set off across it.
            double U(double w) => Vec2.Cross(o0 + od.Perp * w - s, od) / Vec2.Cross(dir, od);
            double uFrom = U(from), uTo = U(to);
            // The near face is the one on this element's side, towards its other end.
            bool towardsStart = at == 1;
            double near = towardsStart ? Math.Min(uFrom, uTo) : Math.Max(uFrom, uTo);
            double far = towardsStart ? Math.Max(uFrom, uTo) : Math.Min(uFrom, uTo);
            double u = join.Style == JoinStyle.Mitre && join.Kind == JoinKind.L ? Vec2.Dot(join.Point - s, dir) : mine.RunsThrough ? far : near;
            ends[at] = (s + dir * u, join.Style == JoinStyle.Mitre && join.Kind == JoinKind.L ? EndCut.Mitre : EndCut.Square);
        }
        return ends;
    }

    /// <summary>The ends with the element's own end points wherever no join sets them.</summary>
    public static (Vec2 End, EndCut Cut)?[] WithOwnEnds((Vec2 End, EndCut Cut)?[] ends, Entity e, Openings.WallFrame frame) =>
        [ends[0] ?? (Walls.Start(e), EndCut.Square), ends[1] ?? (Walls.End(e), EndCut.Square)];
}
