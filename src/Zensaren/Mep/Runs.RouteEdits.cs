using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The edits a run takes on its route in plan: a new route, a slid leg, a detour. The runs that
/// follow it — its branches — are followed again afterwards, so their laid routes read the edited line.</summary>
public static partial class Runs
{
    /// <summary>Lays a run again from what its ends meet and stores the laid points when they changed,
    /// then does the same for the runs branching off it (except those in <c>skip</c>).</summary>
    public static void Refollow(ICommandContext ctx, string runId, IReadOnlySet<string>? skip = null, HashSet<string>? seen = null)
    {
        seen ??= [];
        // seen stops a run being laid twice and ends the walk on looping branches.
        if (!seen.Add(runId) || ctx.Model.Get(runId) is not { } run || !IsRun(run)) return;
        List<Vec2> old = Points(run);
        if (old.Count >= 2)
        {
            Setting s = SettingOf(ctx.Model, run);
            List<Vec2> laid = Follow(ctx.Model, run, s, Nodes.StoreyZ(ctx.Model, run) + s.Elevation, null).Points;
            // Stored only when the laid route differs, so an unchanged run is not replaced.
            if (laid.Count != old.Count || laid.Where((p, i) => (p - old[i]).Length > Eps).Any())
            {
                var attrs = run.CloneAttrs();
                // Rounded to six places so repeated following does not leave float noise as a
                // change.
                attrs["points"] = J(laid.Select(Round));
                JsonArray? levels = RemapLevels(old, LevelsOf(run), laid, s.Elevation);
                if (levels is not null) attrs["levels"] = levels; else attrs.Remove("levels");
                ctx.Replace(run.With(attrs: attrs));
            }
        }
        foreach ((Entity branch, double _) in BranchesOf(ctx.Model, runId).ToList())
            if (skip is null || !skip.Contains(branch.Id)) Refollow(ctx, branch.Id, skip, seen);
    }

    /// <summary>Follows again every run ending on a node (except those in <c>skip</c>).</summary>
    public static void RefollowOn(ICommandContext ctx, string nodeId, IReadOnlySet<string>? skip = null)
    {
        var seen = new HashSet<string>();
        foreach (var (run, _, _) in OnNode(ctx.Model, nodeId).ToList())
            if (skip is null || !skip.Contains(run.Id)) Refollow(ctx, run.Id, skip, seen);
    }

    private static Vec2 Round(Vec2 p) => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));

    /// <summary>One run redrawn: the given route, laid, its levels carried over, the runs branching off it
    /// followed again and their stations moved to the same spots on the new route.</summary>
    public static void SetRoute(ICommandContext ctx, Entity run, IReadOnlyList<Vec2> points, JsonArray? levels = null)
    {
        // Taken before the edit; branch stations are measured along the stored route, as everywhere else.
        List<Vec2> old = Points(run);     // the route as stored before the edit
        Setting s = SettingOf(ctx.Model, run);
        List<Vec2> newPts = Lay(s.Service, s.Material, points);
        var attrs = run.CloneAttrs();
        attrs["points"] = J(newPts);
        JsonArray? heights = levels is not null && levels.Count == newPts.Count ? (JsonArray)levels.DeepClone()
            : RemapLevels(Points(run), LevelsOf(run), newPts, s.Elevation);
        if (heights is not null) attrs["levels"] = heights; else attrs.Remove("levels");
        ctx.Replace(run.With(attrs: attrs));
        // Branches are skipped here because their stations still point along the old route; they
        // are followed below once moved.
        Refollow(ctx, run.Id, BranchesOf(ctx.Model, run.Id).Select(b => b.Run.Id).ToHashSet());
        // The station a branch keeps must point at the same spot on the new route, found after the
        // trunk itself is laid.
        List<Vec2> laid = Points(ctx.Model.Get(run.Id)!);
        foreach (Relation r in ctx.Model.RelationsOf(run.Id, Connects).Where(r => r.Related.Contains(run.Id)
            && r.Relating != run.Id).ToList())
        {
            double station = Json.Number(r.Attrs?["station"]) ?? 0;
            // The old station's point is found on the old route and projected onto the new one,
            // rounded to six places.
            double to = Math.Round(Pipes.Nearest(laid, Pipes.AtStation(old, station).At).Station, 6);
            if (Math.Abs(to - station) >= Eps)
            {
                var relationAttrs = r.Attrs?.DeepClone() as JsonObject ?? new JsonObject();
                relationAttrs["station"] = to;
                ctx.ReplaceRelation(r with { Attrs = relationAttrs });
            }
        }
        foreach ((Entity branch, double _) in BranchesOf(ctx.Model, run.Id).ToList())
            Refollow(ctx, branch.Id, null, null);
    }

    /// <summary>Two directions lie on one line, or one of them has no length.</summary>
    private static bool Parallel(Vec2 a, Vec2 b) =>
        a.Length < Eps || b.Length < Eps || Math.Abs(Vec2.Cross(a.Normalized(), b.Normalized())) < Eps;

    /// <summary>A route tidied: coinciding neighbours merge (the last point stays the end), and a moved
    /// point in line with its neighbours goes.</summary>
    private static List<Vec2> Clean(List<(Vec2 p, bool moved)> pts)
    {
        var list = new List<(Vec2 p, bool moved)>(pts);
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int i = 1; i < list.Count && list.Count > 2; i++)
            {
                // Merges points closer than 1e-5; at the last pair the earlier one goes, so the
                // run still ends at its end.
                if (!((list[i].p - list[i - 1].p).Length < 1e-5)) continue;
                bool moved = list[i].moved || list[i - 1].moved;
                if (i == list.Count - 1)
                {
                    list.RemoveAt(i - 1);
                    list[^1] = (list[^1].p, moved);
                }
                else
                {
                    list.RemoveAt(i);
                    list[i - 1] = (list[i - 1].p, moved);
                }
                changed = true;
                break;
            }
            if (changed) continue;
            for (int i = 1; i + 1 < list.Count; i++)
            {
                // Only moved points are dropped when in line; points the user kept stay even when
                // straight.
                if (list[i].moved && Parallel(list[i].p - list[i - 1].p, list[i + 1].p - list[i].p))
                {
                    list.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        return list.Select(x => x.p).ToList();
    }

    /// <summary>One leg slid across its own direction by the given vector's part across it. Its ends meet
    /// the neighbouring legs where those lines cross the slid leg; at an end of the run, or where the
    /// neighbour lies on the leg's line, a short step joins the old point to the slid one.</summary>
    public static List<Vec2> SlideLeg(IReadOnlyList<Vec2> pts, int leg, Vec2 by)
    {
        if (leg < 0 || leg >= pts.Count - 1)
            throw new CommandException($"The run has legs 0 to {pts.Count - 2}.");
        Vec2 a = pts[leg], b = pts[leg + 1], axis = b - a;
        if (axis.Length < Eps) throw new CommandException("That leg has no length.");
        Vec2 u = axis.Normalized();
        Vec2 n = new(-u.Y, u.X);
        // Only the part across the leg counts, e.g. a leg along x moved by (3, 2) slides by (0,
        // 2).
        Vec2 shift = n * Vec2.Dot(by, n);
        if (shift.Length < Eps) return [.. pts];
        var slid = new List<(Vec2 p, bool moved)>();
        for (int i = 0; i < leg; i++) slid.Add((pts[i], false));
        // At the run's start, or where the previous leg lies on this leg's line, the end cannot be
        // found by crossing, so a short step from the old point is added.
        if (leg == 0 || Parallel(a - pts[leg - 1], u))
        { slid.Add((a, true)); slid.Add((a + shift, true)); }
        else slid.Add((Pipes.Intersect(pts[leg - 1], a - pts[leg - 1], a + shift, u) ?? a + shift, true));
        if (leg + 1 == pts.Count - 1 || Parallel(pts[leg + 2] - b, u))
        { slid.Add((b + shift, true)); slid.Add((b, true)); }
        else slid.Add((Pipes.Intersect(pts[leg + 2], b - pts[leg + 2], b + shift, u) ?? b + shift, true));
        for (int i = leg + 2; i < pts.Count; i++) slid.Add((pts[i], false));
        return Clean(slid);
    }

    /// <summary>A detour on one leg: the part between the projections of the two points on the leg nearest
    /// the first, turned out sideways by the offset with two right angles at either side.</summary>
    public static List<Vec2> Detour(IReadOnlyList<Vec2> pts, Vec2 from, Vec2 to, double offset)
    {
        if (pts.Count < 2) throw new CommandException("A run needs two points.");
        (double near, double _) = Pipes.Nearest(pts, from);
        int leg = Pipes.AtStation(pts, near).Leg;       // the run's own leg the two ends meet
        Vec2 a = pts[leg], u = (pts[leg + 1] - a).Normalized();
        double legLength = (pts[leg + 1] - a).Length;
        if (legLength < Eps) throw new CommandException("That leg has no length.");
        double x = Math.Clamp(Vec2.Dot(from - a, u), 0, legLength);
        double y = Math.Clamp(Vec2.Dot(to - a, u), 0, legLength);
        // The two points may be given in either order.
        if (x > y) (x, y) = (y, x);
        // Both points are clamped to the leg, so points past its ends give a detour up to that
        // end.
        if (y - x < 0.01) throw new CommandException("A detour goes between two points apart on one leg.");
        if (Math.Abs(offset) < 0.0001) throw new CommandException("How far does the detour go out?");
        // A positive offset turns out to the left of the leg's direction.
        Vec2 o = a + u * x, on = a + u * y, side = new Vec2(-u.Y, u.X) * offset;
        var away = new List<(Vec2 p, bool moved)>();
        for (int i = 0; i <= leg; i++) away.Add((pts[i], false));
        away.Add((o, true)); away.Add((o + side, true));
        away.Add((on + side, true)); away.Add((on, true));
        for (int i = leg + 1; i < pts.Count; i++) away.Add((pts[i], false));
        return Clean(away);
    }

    /// <summary>Which side of the route a point lies on, and how far: measured across the leg nearest to
    /// <c>on</c>, positive to the left of its direction.</summary>
    public static double SideOf(IReadOnlyList<Vec2> pts, Vec2 on, Vec2 side)
    {
        (double station, _) = Pipes.Nearest(pts, on);
        (Vec2 foot, int leg, Vec2 dir) = Pipes.AtStation(pts, station);
        Vec2 n = new(-dir.Y, dir.X);
        // Measured from the leg's start across its direction; the sign picks the side.
        return Vec2.Dot(side - pts[leg], n);
    }

    private static Entity RequireRun(ICommandContext ctx, JsonObject a)
    {
        Entity run = ctx.Model.Get((string?)a["id"] ?? (string?)a["runId"] ?? "") ?? throw new CommandException("Which run?");
        return IsRun(run) ? run : throw new CommandException("Not a run.");
    }

    private static Vec2 PointArg(JsonNode? n, string what) => Args.TryPoint(n) ?? throw new CommandException($"Where is the {what}? [x, y]");

    private static void RegisterRouteEdits(IModuleRegistry r)
    {
        r.Command("slideLeg", "Slide leg", (ctx, a) =>
        {
            Entity run = RequireRun(ctx, a);
            // The leg number is truncated to an integer.
            int leg = Json.Number(a["leg"]) is { } v ? (int)v : throw new CommandException("Which leg?");
            SetRoute(ctx, run, SlideLeg(Followed(ctx.Model, run), leg, PointArg(a["by"], "displacement")));
            return null;
        });
        r.Command("detour", "Detour", (ctx, a) =>
        {
            Entity run = RequireRun(ctx, a);
            List<Vec2> pts = Followed(ctx.Model, run);
            Vec2 from = PointArg(a["from"], "detour's start"), to = PointArg(a["to"], "detour's end");
            // With offset and side, side gives only the sign; with side alone its distance is the
            // offset.
            double offset = Json.Number(a["offset"]) is { } o
                ? a["side"] is JsonArray
                    ? Math.Abs(o) * Math.Sign(SideOf(pts, from, PointArg(a["side"], "side")))
                    : o
                : a["side"] is JsonArray
                    ? SideOf(pts, from, PointArg(a["side"], "side"))
                    : throw new CommandException("How far, and to which side? (offset or side)");
            SetRoute(ctx, run, Detour(pts, from, to, offset));
            return null;
        });
        r.Command("redrawRun", "Redraw run", (ctx, a) =>
        {
            Entity run = RequireRun(ctx, a);
            SetRoute(ctx, run, PointsArg(a["points"]));
            return null;
        });
    }
}
