using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>A pipe run, duct run, or cable run: one entity the <c>Zensaren_Mep</c> set gives as
/// <c>Length</c> (the path), <c>PipeLength</c> (both lines of a pair) and <c>Size</c>.
/// Its route is <c>points</c>, plan points of one system's run; <c>elevation</c> or <c>levels</c> lift it,
/// <c>slope</c> makes it fall, <c>pair</c> makes supply and return with <c>separation</c>. Its ends connect
/// through <c>IfcRelConnectsPorts</c> (<c>end</c>: start or end, <c>port</c> on a node or <c>station</c>
/// on a trunk run).</summary>
public static partial class Runs
{
    private const double Eps = 1e-6;

    public static readonly string[] Classes = ["IfcPipeSegment", "IfcDuctSegment", "IfcCableSegment"];
    public const string Connects = "IfcRelConnectsPorts";

    public sealed record Setting(string Service, double Size, double Elevation, bool Pair,
        double Separation, double Slope, double BendRadius, string Material);

    public static readonly FieldDescriptor[] Fields =
    [
        new("size", "Size (diameter)", "length", 0.004),
        new("height", "Height (rectangular duct)", "length", 0.03),
        new("elevation", "Elevation", "length"),
        new("plane", "Plane", "choice", null, null, ["floor", "ceiling", "wall"]),
        new("pair", "Pair (supply and return)", "bool"),
        new("separation", "Separation", "length", 0D),
        new("slope", "Slope", "number", 0D, 0.5),
        new("material", "Material", "choice", null, null, RunMaterials.All.Select(x => x.Id).ToArray()),
        new("cover", "Depth (cover)", "length", 0D),
        new("warningTape", "Warning tape", "bool")
    ];

    /// <summary>A fitting dropped on a run splits it: the run keeps the part before the fitting, a new run
    /// takes the part after it together with the run's end connection and the branches past the split,
    /// and both connect to the fitting.</summary>
    public static void SplitAt(ICommandContext ctx, Entity run, Entity node)
    {
        // The fitting is placed by its plan position; a node farther than half a unit from every
        // leg is refused before anything changes.
        List<Vec2> pts = Points(run);
        (double station, double distance) = Pipes.Nearest(pts, Nodes.Position(node));
        if (distance > 0.5) throw new CommandException("The fitting must be dropped on the run.");
        (Vec2 At, int Leg, Vec2 Direction) mark = Pipes.AtStation(pts, station);
        double onRun = ZAt(Centreline(ctx.Model, run, SettingOf(ctx.Model, run), out double floor), mark.At);
        // The split point closes the near part and opens the far part, so both halves keep the
        // stored vertices on their side and share one point.
        List<Vec2> near = [.. pts.Take(mark.Leg + 1), mark.At];
        List<Vec2> far = [mark.At, .. pts.Skip(mark.Leg + 1)];
        // Read before the run is replaced: the end connection moves to the far run, which now
        // holds the old end.
        Relation? onEnd = Connection(ctx.Model, run.Id, "end");
        var newRunAttrs = run.CloneAttrs();
        newRunAttrs["points"] = J(near);
        double baseLevel = SettingOf(ctx.Model, run).Elevation;
        if (RemapLevels(pts, LevelsOf(run), near, baseLevel) is { } nearLevels) newRunAttrs["levels"] = nearLevels;
        ctx.Replace(run.With(attrs: newRunAttrs));
        Entity farRun = new(ctx.NewId(), run.Class, run.Name + " (after " + node.Name + ")",
            run.CloneAttrs(), run.PredefinedType);
        farRun.Attrs["points"] = J(far);
        if (RemapLevels(pts, LevelsOf(run), far, baseLevel) is { } farLevels) farRun.Attrs["levels"] = farLevels;
        ctx.Add(farRun);
        if (Spatial.StoreyOf(ctx.Model, run.Id) is Entity storey) Spatial.Contain(ctx, storey.Id, farRun.Id);
        if (onEnd is not null)
        {
            ctx.RemoveRelation(onEnd.Id);
            ctx.AddRelation(new Relation(ctx.NewId(), Connects, farRun.Id, onEnd.Related,
                onEnd.Attrs?.DeepClone() as JsonObject));
        }
        // Only branches hanging off this run are moved; the run's own end relations are excluded
        // by the Relating check, and the list is taken before relations change.
        foreach (Relation r in ctx.Model.RelationsOf(run.Id, Connects).Where(r => r.Related.Contains(run.Id)
            && r.Relating != run.Id).ToList())
        {
            double branchStation = Json.Number(r.Attrs?["station"]) ?? 0;
            // A branch at or before the split stays on the near run, whose stations are unchanged;
            // one past it moves to the far run with its station counted from the split, e.g. 7.5
            // on a run split at 4 becomes 3.5.
            if (branchStation <= station) continue;
            ctx.RemoveRelation(r.Id);
            var attrs = r.Attrs?.DeepClone() as JsonObject ?? new JsonObject();
            attrs["station"] = branchStation - station;
            ctx.AddRelation(new Relation(ctx.NewId(), Connects, r.Relating, [farRun.Id], attrs));
        }
        // The fitting stands on the run, turned along it.
        var placed = node.CloneAttrs();
        placed["x"] = Math.Round(mark.At.X, 9); placed["y"] = Math.Round(mark.At.Y, 9);
        placed["rotation"] = Math.Round(Math.Atan2(mark.Direction.Y, mark.Direction.X) * 180 / Math.PI, 6);
        // Without an elevation of its own its ports sit at the run's height there, as a coupling's do.
        if (node.NumOrNull("elevation") is null && Nodes.RoleOf(node)?.Ports.FirstOrDefault() is { } first)
            placed["elevation"] = Math.Round(onRun - floor - first.At.Z, 9);
        ctx.Replace(node.With(attrs: placed));
        node = ctx.Model.Get(node.Id)!;
        // The fitting is taken to have a role; a port matching the service and flow is preferred,
        // else the first port feeds in and the last port feeds out.
        Role role = Nodes.RoleOf(node)!;
        string service = SettingOf(ctx.Model, run).Service;
        RolePort portIn = role.Ports.FirstOrDefault(p => p.Takes(service) && p.Flow == Flow.In) ?? role.Ports[0];
        RolePort portOut = role.Ports.FirstOrDefault(p => p.Takes(service) && p.Flow == Flow.Out)
            ?? role.Ports[^1];
        // The run is read back from the model because it was replaced above, so the connection
        // sees the shortened route.
        Connect(ctx, ctx.Model.Get(run.Id)!, "end", node, portIn.Key);
        Connect(ctx, ctx.Model.Get(farRun.Id)!, "start", node, portOut.Key);
    }

    public static bool IsRun(Entity e) => Classes.Contains(e.Class) && e.Attrs.ContainsKey("points")
        && e.Attrs.ContainsKey("systemId");
    public static IEnumerable<Entity> Of(IModelView m, string systemId) =>
        Classes.SelectMany(m.OfClass).Where(e => IsRun(e) && e.Str("systemId") == systemId);
    public static IEnumerable<Entity> All(IModelView m) => Classes.SelectMany(m.OfClass).Where(IsRun);
    public static List<Vec2> Points(Entity e) => [.. Args.StoredPoints(e.Attrs["points"])];
    public static JsonArray J(IEnumerable<Vec2> pts) => new(pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray());

    /// <summary>
    /// A run whose systemId names nothing, or names something other than a distribution system,
    /// reads as having no system.
    /// </summary>
    public static Entity? SystemOf(IModelView m, Entity run) => m.Get(run.Str("systemId") ?? "") is { Class: "IfcDistributionSystem" } s ? s : null;

    /// <summary>
    /// Every value falls back in order: the run's own attribute, then the system's defaults; with
    /// no system the heating defaults apply.
    /// </summary>
    public static Setting SettingOf(IModelView m, Entity run)
    {
        Entity? system = SystemOf(m, run);
        SystemDefaults d = system is null ? SystemDefaults.For("heating") : Systems.Of(system);
        string service = system is null ? "heating" : Systems.Service(system);
        string material = run.Str("material") ?? d.Material;
        // Bend radius has one more layer: run, the system's stored defaults object, the laying
        // rule for service and material, then the service default.
        double bend = run.NumOrNull("bendRadius")
            ?? Json.Number((system?.Attrs["defaults"] as JsonObject) is { } jd ? jd["bendRadius"] : null)
            ?? MepHooks.Laying?.BendRadius(service, material) ?? d.BendRadius;
        return new Setting(service,
            run.NumOrNull("size") ?? d.Size,
            run.NumOrNull("elevation") ?? d.ElevationOf(run.Str("plane")),
            run.Attrs["pair"] is JsonValue p && p.TryGetValue<bool>(out bool b) ? b : d.Pair,
            run.NumOrNull("separation") ?? d.Separation,
            run.NumOrNull("slope") ?? d.Slope,
            bend, material);
    }

    /// <summary>
    /// Only relations the run itself holds (as Relating) count as its end connections; there is at
    /// most one per end while Connect and ConnectToRun keep that by disconnecting first.
    /// </summary>
    public static Relation? Connection(IModelView m, string runId, string end) =>
        m.RelationsOf(runId, Connects).FirstOrDefault(r => r.Relating == runId && (string?)r.Attrs?["end"] == end);

    public static RunEnd? EndOf(IModelView m, Entity run, string end)
    {
        Relation? c = Connection(m, run.Id, end);
        if (c is null || c.Related.Count == 0) return null;
        Entity? n = m.Get(c.Related[0]);
        if (n is null) return null;
        // An end on another run carries a station along that trunk; an end on a node carries a
        // port key and station zero.
        return IsRun(n)
            ? new RunEnd(null, null, n.Id, Json.Number(c.Attrs?["station"]) ?? 0)
            : new RunEnd(n.Id, (string?)c.Attrs?["port"], null, 0);
    }

    /// <summary>The runs ending on a node: the run, its end, and the port it holds.</summary>
    public static IEnumerable<(Entity Run, string End, string Port)> OnNode(IModelView m, string nodeId) =>
        m.RelationsOf(nodeId, Connects).Where(r => r.Related.Contains(nodeId))
            .Select(r => (Run: m.Get(r.Relating)!, End: (string?)r.Attrs?["end"] ?? "start", Port: (string?)r.Attrs?["port"] ?? ""))
            .Where(x => x.Run is not null && IsRun(x.Run));

    /// <summary>The runs that branch off another (their trunk).</summary>
    public static IEnumerable<(Entity Run, double Station)> BranchesOf(IModelView m, string runId) =>
        m.RelationsOf(runId, Connects)
            .Where(r => r.Related.Contains(runId) && r.Relating != runId)
            .Select(r => (Run: m.Get(r.Relating)!, Station: Json.Number(r.Attrs?["station"]) ?? 0))
            .Where(x => x.Run is not null && IsRun(x.Run))
            .Select(x => (x.Run!, x.Station));

    public static bool PortTaken(IModelView m, Entity node, string key)
    {
        Role? role = Nodes.RoleOf(node);
        string? pair = role?.Ports.FirstOrDefault(p => p.Key == key)?.Pair;
        // A port also counts as taken when its paired port already holds a run, so a supply/return
        // pair is used by one run.
        return OnNode(m, node.Id).Any(x => x.Port == key || pair is not null && x.Port == pair);
    }

    /// <summary>The port a run uses on a node: the one asked for, else a free one whose flow suits the end.</summary>
    public static RolePort PickPort(IModelView m, Entity node, string service, string end, string? key)
    {
        List<RolePort> takes = (Nodes.RoleOf(node) ?? throw new CommandException("Not a node."))
            .Ports.Where(p => p.Takes(service)).ToList();
        if (takes.Count == 0) throw new CommandException($"„{node.Name}” has no port for {Services.Label(service).ToLowerInvariant()}.");
        if (key is not null)
            return takes.FirstOrDefault(p => p.Key == key)
                ?? throw new CommandException($"„{node.Name}” has no port „{key}” for that service.");
        // A run's start draws from the node, so it wants the node's Out port, and its end feeds the
        // node's In port (as a split fitting takes them); a Both port suits either end.
        Flow want = end == "start" ? Flow.Out : Flow.In;
        List<RolePort> free = takes.Where(p => !PortTaken(m, node, p.Key)).ToList();
        // When no free port has the wanted flow any free one is used; only when all are taken does
        // picking fail.
        return free.FirstOrDefault(p => p.Flow == want || p.Flow == Flow.Both)
            ?? free.FirstOrDefault() ?? throw new CommandException($"Every port of „{node.Name}” has a run on it already.");
    }

    public static void Connect(ICommandContext ctx, Entity run, string end, Entity node, string? key)
    {
        if (end is not ("start" or "end")) throw new CommandException("A run connects at its start or its end.");
        Setting s = SettingOf(ctx.Model, run);
        RolePort port = PickPort(ctx.Model, node, s.Service, end, key);
        // A taken port is accepted only when this very end holds it (or its pair), so reconnecting an
        // end is not refused for the port it frees below.
        if (OnNode(ctx.Model, node.Id).Any(x => (x.Port == port.Key || port.Pair is not null && x.Port == port.Pair)
                && !(x.Run.Id == run.Id && x.End == end)))
            throw new CommandException($"Port „{port.Key}” of „{node.Name}” has a run on it already.");
        Disconnect(ctx, run, end);
        ctx.AddRelation(new Relation(ctx.NewId(), Connects, run.Id, new[] { node.Id },
            new JsonObject { ["end"] = end, ["port"] = port.Key }));
    }

    public static void ConnectToRun(ICommandContext ctx, Entity run, string end, Entity trunk, double station)
    {
        if (end is not ("start" or "end")) throw new CommandException("A run connects at its start or its end.");
        if (trunk.Id == run.Id) throw new CommandException("A run cannot branch off itself.");
        if (trunk.Str("systemId") != run.Str("systemId"))
            throw new CommandException("A branch joins a run of its own system.");
        // Refuses the branch when the trunk already reaches this run through its end connections,
        // since following would then loop.
        if (DependsOn(ctx.Model, trunk, run.Id)) throw new CommandException(
            $"„{trunk.Name}” is already joined to „{run.Name}” through its ends: the runs would close a loop.");
        double length = Pipes.Length(Points(trunk));
        Disconnect(ctx, run, end);
        // The station is clamped to the trunk's length, so a station beyond either end sits on
        // that end; a trunk without length gives station zero.
        ctx.AddRelation(new Relation(ctx.NewId(), Connects, run.Id, new[] { trunk.Id },
            new JsonObject { ["end"] = end, ["station"] = Math.Clamp(station, 0, Math.Max(0, length)) }));
    }

    /// <summary>Does the run's trunk chain reach the target run?</summary>
    public static bool DependsOn(IModelView m, Entity run, string targetId)
    {
        var seen = new HashSet<string>();
        var stack = new Stack<Entity>([run]);
        // Depth-first walk over end connections only; seen stops revisiting runs that join in a
        // ring.
        while (stack.TryPop(out Entity? r))
        {
            if (!seen.Add(r.Id)) continue;
            foreach (string end in new[] { "start", "end" })
            {
                RunEnd? e = EndOf(m, r, end);
                if (e?.RunId is null) continue;
                if (e.RunId == targetId) return true;
                if (m.Get(e.RunId) is { } n && IsRun(n)) stack.Push(n);
            }
        }
        return false;
    }

    public static void Disconnect(ICommandContext ctx, Entity run, string end)
    {
        if (Connection(ctx.Model, run.Id, end) is { } c) ctx.RemoveRelation(c.Id);
    }

    /// <summary>The run's centreline in the model: plan x/y, z the storey plus the elevation or the levels,
    /// with the slope, and both ends dropped to what they meet — a node's port (halfway between a pair's
    /// ports on a paired run) or the trunk at the branch's station, at the height the trunk holds there.</summary>
    public static List<Vec3> Centreline(IModelView m, Entity run, Setting s, out double z0) =>
        Centreline(m, run, s, out z0, out _);

    /// <summary>The elevation per point in <c>levels</c>; null when their count does not match the points
    /// or none is set.</summary>
    public static List<double?>? LevelsOf(Entity run)
    {
        // Levels only count with one entry per stored point; a stale list of another length is
        // ignored rather than misapplied.
        if (run.Attrs["levels"] is not JsonArray j || j.Count != Points(run).Count) return null;
        var all = j.Select(Json.Number).ToList();
        return all.Any(x => x.HasValue) ? all : null;
    }

    /// <summary>The elevation list of a new path, re-placed by position: a vertex kept keeps its elevation,
    /// one the laying inserted lies at the elevation where the old run stood over it.</summary>
    public static JsonArray? RemapLevels(IReadOnlyList<Vec2> oldPts, IReadOnlyList<double?>? oldLevels,
        IReadOnlyList<Vec2> newPts, double baseLevel)
    {
        if (oldLevels is null || oldPts.Count != oldLevels.Count || oldPts.Count < 2) return null;
        var levels = new JsonArray();
        foreach (Vec2 p in newPts)
        {
            // A vertex matches an old one within Eps, taking the first match; only unmatched
            // vertices are interpolated.
            int same = Enumerable.Range(0, oldPts.Count).FirstOrDefault(i => (oldPts[i] - p).Length < Eps, -1);
            if (same >= 0)
            {
                levels.Add(oldLevels[same] is double z ? z : null);
                continue;
            }
            // An inserted vertex stands under the old polyline; it lies at its elevation there.
            (double station, double _) = Pipes.Nearest(oldPts, p);
            int leg = Pipes.AtStation(oldPts, station).Leg;
            double a = oldLevels[leg] ?? baseLevel;
            // On the last old vertex the leg has no following point, so a and b are the same level
            // and t does not matter.
            double b = oldLevels[Math.Min(leg + 1, oldPts.Count - 1)] ?? baseLevel;
            double before = 0;                                    // where the leg lies on the old polyline
            for (int i = 1; i <= leg; i++) before += (oldPts[i] - oldPts[i - 1]).Length;
            double legLength = (oldPts[Math.Min(leg + 1, oldPts.Count - 1)] - oldPts[leg]).Length;
            // Fraction along the old leg, e.g. station 5 on a leg from 4 to 8 gives t = 0.25 and a
            // level a quarter of the way from a to b.
            double t = legLength > 1e-9 ? Math.Clamp((station - before) / legLength, 0, 1) : 0;
            // When both old levels are unset the new vertex stays unset, rather than taking the
            // base level on both sides.
            levels.Add(oldLevels[leg] is null && oldLevels[Math.Min(leg + 1, oldPts.Count - 1)] is null
                ? null : (JsonNode)Math.Round(a + (b - a) * t, 4));
        }
        return levels;
    }

    /// <summary>The run's path with both ends dropped to what they meet: the points, each one's index in
    /// the stored path (null where the laying inserted it), the levels, and where the ends sit.</summary>
    /// <param name="visiting">The runs already being followed on the way here, so that runs branching off
    /// each other are not followed forever.</param>
    private static (List<Vec2> Points, List<int?> VertexOf, List<double?>? Levels, Vec3? Start, Vec3? End) Follow(
        IModelView m, Entity run, Setting s, double zRun, HashSet<string>? visiting = null)
    {
        // The set is shared with the caller's copy only through the spread below, so sibling ends
        // do not block each other.
        visiting ??= [];
        visiting.Add(run.Id);
        var pts = Points(run);
        List<double?>? levels = LevelsOf(run);
        var vertexOf = Enumerable.Range(0, pts.Count).Select(i => (int?)i).ToList();
        Vec3? start = null, end = null;
        if (pts.Count < 2) return (pts, vertexOf, levels, start, end);
        foreach (string name in new[] { "start", "end" })
        {
            int i = name == "start" ? 0 : pts.Count - 1;
            RunEnd? meets = EndOf(m, run, name);
            if (meets is null) continue;
            Vec3? to = null;
            // Only a port that still exists on the node moves the end; a stale port leaves the end
            // where it was drawn.
            if (meets.NodeId is not null && m.Get(meets.NodeId) is { } node
                && Nodes.Port(m, node, meets.Port ?? "") is { } port)
            {
                to = port.At;
                // A paired run piped onto a supply/return node meets the other port too, halfway.
                RolePort? other = Nodes.RoleOf(node)?.Ports.FirstOrDefault(p => p.Key == port.Port.Pair);
                // Halfway between the paired ports, e.g. ports at x 0 and 0.2 put the end at x
                // 0.1.
                if (s.Pair && other is not null && Nodes.Port(m, node, other.Key) is { } otherPort)
                    to = (port.At + otherPort.At) * 0.5;
            }
            else if (meets.RunId is not null && !visiting.Contains(meets.RunId) && m.Get(meets.RunId) is { } trunk && IsRun(trunk))
            {
                // A branch leaves its trunk at the foot, at the height the trunk holds there.
                List<Vec3> line = Centreline(m, trunk, SettingOf(m, trunk), out _, out _, [.. visiting]);
                Vec2 p = Pipes.AtStation(Points(trunk), meets.Station).At;
                // A trunk with no centreline gives the branch its own height.
                to = new Vec3(p.X, p.Y, line.Count > 0 ? ZAt(line, p) : zRun);
            }
            if (to is not { } meetAt) continue;
            // next and after are the vertices one and two in from this end; on a two-point run
            // next is the other end, which stays where it is.
            int next = i == 0 ? 1 : pts.Count - 2, after = i == 0 ? 2 : pts.Count - 3;
            if (pts.Count > 2)
            {
                Vec2 axis = pts[next] - pts[i];
                // The neighbouring vertex moves to keep the leg square to the new end.
                Vec2 corner = after is >= 0 && after < pts.Count && after != i
                    && Pipes.Intersect(meetAt.Xy, axis, pts[after], pts[next] - pts[after]) is { } c ? c
                    : Math.Abs(axis.X) >= Math.Abs(axis.Y) ? new Vec2(pts[next].X, meetAt.Y) : new Vec2(meetAt.X, pts[next].Y);
                pts[next] = corner;
            }
            pts[i] = meetAt.Xy;
            if (i == 0) start = meetAt; else end = meetAt;
        }
        // Only a straight two-point leg is offered to the laying rule, after both ends are placed.
        if (pts.Count == 2 && MepHooks.Laying is { } rule && rule.Breaks(s.Service, s.Material, pts))
        {
            // A straight leg the rule breaks gets a corner, its height the mean of the two ends.
            Vec2 step = pts[1] - pts[0];
            pts.Insert(1, Math.Abs(step.X) >= Math.Abs(step.Y)
                ? new Vec2(pts[1].X, pts[0].Y) : new Vec2(pts[0].X, pts[1].Y));
            // The inserted corner has no stored vertex, so its index is null.
            vertexOf.Insert(1, null);
            if (levels is not null)
            {
                double? a = levels[0], b = levels[1];
                // With one level missing the corner takes the other end's level.
                levels.Insert(1, a is { } x && b is { } y ? (x + y) / 2 : a ?? b);
            }
            List<Vec2> laid = rule.Lay(s.Service, s.Material, pts);
            if (laid.Count != pts.Count)                              // the rule cut a corner
            {
                pts = laid;
                // After the rule reshapes the path only the two ends map to stored vertices, 0 and
                // 1, matching a two-point stored path.
                vertexOf = [.. pts.Select((_, k) => k == 0 ? 0 : k == pts.Count - 1 ? 1 : (int?)null)];
                levels = null;                // the spread heights faced the old points
            }
        }
        return (pts, vertexOf, levels, start, end);
    }

    /// <summary>The run's laid path in plan, both ends dropped to what they meet.</summary>
    public static List<Vec2> Followed(IModelView m, Entity run)
    {
        Setting s = SettingOf(m, run);
        return Follow(m, run, s, Nodes.StoreyZ(m, run) + s.Elevation, null).Points;
    }

    public static List<Vec3> Centreline(IModelView m, Entity run, Setting s, out double z0, out List<int?> vertexOf)
        => Centreline(m, run, s, out z0, out vertexOf, null);

    /// <summary>The centreline, with <c>vertexOf</c> giving each point's index in the stored path (null where
    /// none); <c>visiting</c> holds the runs already being followed.</summary>
    private static List<Vec3> Centreline(IModelView m, Entity run, Setting s, out double z0, out List<int?> vertexOf,
        HashSet<string>? visiting)
    {
        z0 = Nodes.StoreyZ(m, run);
        double z = z0 + s.Elevation;
        vertexOf = [];
        // Fewer than two stored points give an empty line and empty vertexOf.
        if (Points(run).Count < 2) return [];
        (List<Vec2> pts, List<int?> indexOf, List<double?>? levels, Vec3? start, Vec3? end) = Follow(m, run, s, z, visiting);
        var line = new List<Vec3>(pts.Count + 2);
        // Levels take precedence over slope; a null level means the run's elevation.
        if (levels is not null)                                       // a path with levels runs between them
        {
            // A connected end at another height adds a vertical drop before the first vertex,
            // whose index is null.
            if (start is { } st && Math.Abs(st.Z - (z0 + (levels[0] ?? s.Elevation))) > Eps)
            { line.Add(st); vertexOf.Add(null); }
            for (int i = 0; i < pts.Count; i++)
            {
                line.Add(new Vec3(pts[i].X, pts[i].Y, z0 + (levels[i] ?? s.Elevation)));
                vertexOf.Add(indexOf[i]);
            }
            if (end is { } en && Math.Abs(en.Z - (z0 + (levels[^1] ?? s.Elevation))) > Eps)
            { line.Add(en); vertexOf.Add(null); }
            return line;
        }
        if (s.Slope > 1e-9)
        {
            double fromZ = start?.Z ?? z;
            double length = Pipes.Length(pts);
            double before = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                if (i > 0) before += (pts[i] - pts[i - 1]).Length;
                // With a connected end the fall is spread evenly over the length to reach it, e.g.
                // ends at z 3 and 2.5 over 10 give z 2.75 at 5; otherwise it falls by slope per
                // unit length from the start.
                double at = end is { } en && length > 1e-9
                    ? fromZ + (en.Z - fromZ) * (before / length)   // runs to an end that is connected
                    : fromZ - s.Slope * before;                    // falls along the run
                line.Add(new Vec3(pts[i].X, pts[i].Y, at));
                vertexOf.Add(indexOf[i]);
            }
        }
        else
        {
            if (start is { } st && Math.Abs(st.Z - z) > Eps) { line.Add(st); vertexOf.Add(null); }
            for (int i = 0; i < pts.Count; i++)
            {
                line.Add(new Vec3(pts[i].X, pts[i].Y, z));
                vertexOf.Add(indexOf[i]);
            }
            if (end is { } en && Math.Abs(en.Z - z) > Eps) { line.Add(en); vertexOf.Add(null); }
        }
        return line;
    }

    /// <summary>The height a line holds over a point — where a run branches off a trunk.</summary>
    public static double ZAt(List<Vec3> line, Vec2 p)
    {
        // Takes the height on the nearest leg in plan; a single-point line returns its only
        // height.
        double best = double.PositiveInfinity, z = line[0].Z;
        for (int i = 1; i < line.Count; i++)
        {
            Vec2 a = line[i - 1].Xy, axis = line[i].Xy - a;
            double len2 = Vec2.Dot(axis, axis);
            // A leg without plan length, such as a vertical drop, is measured at its lower-index
            // end.
            double t = len2 < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(p - a, axis) / len2, 0, 1);
            double d = (p - (a + axis * t)).Length;
            if (d < best) { best = d; z = line[i - 1].Z + (line[i].Z - line[i - 1].Z) * t; }
        }
        return z;
    }

    public static ElementGeometry Geometry(Entity run, IModelView m)
    {
        Setting s = SettingOf(m, run);
        List<Vec3> line = Centreline(m, run, s, out double zRun);
        if (line.Count < 2) return new ElementGeometry([], null, null, ["A run needs two points."]);
        var items = new List<GeometryPart>();
        var plan = new List<PlanItem>();
        double radius = s.Size / 2;
        string colour = s.Service switch
        {
            "heating" => "#c0392b", "coldWater" => "#2e86de", "hotWater" => "#e67e22", "drainage" => "#7f8c8d",
            "electrical" => "#f1c40f", "gas" => "#e1b12c", "fuelOil" => "#8e5b3a", "fireAlarm" => "#d35400",
            "fireWater" => "#c0392b", _ => "#95a5a6"
        };
        // A paired run draws two lines set half the separation to either side, the return in its
        // own colour.
        foreach ((string role, List<Vec3> part) in s.Pair
                     ? new[] { ("supply", Shift(line, s.Separation / 2)), ("return", Shift(line, -s.Separation / 2)) }
                     : new[] { ("pipe", line) })
        {
            (var straights, var arcs) = Pipes.Fillet(part, Math.Max(radius * 2 * s.BendRadius, radius * 2));
            var tubes = new List<Solid>();
            foreach ((Vec3 a, Vec3 b) in straights)
            {
                // A height only makes a rectangular box for air services; other services stay
                // round.
                double? height = Services.IsAir(s.Service) && run.NumOrNull("height") is { } h ? h : null;
                Solid? tube = height is { } rect ? Pipes.Box(a, b, s.Size, rect, "pipe") : Pipes.Tube(a, b, radius, 0, "pipe");
                if (tube is not null) tubes.Add(tube);
            }
            if (tubes.Count > 0)
                items.Add(new GeometryPart(role == "pipe" ? "Pipe" : role == "supply" ? "Supply" : "Return",
                    role == "return" ? "#2e4a9e" : colour, Openings.Combine(tubes, "pipe"), null, role));
            var bends = new List<Solid>();
            foreach (List<Vec3> arc in arcs)
                for (int i = 1; i < arc.Count; i++)
                    if (Pipes.Tube(arc[i - 1], arc[i], radius, 0, "bend") is { } bend) bends.Add(bend);
            if (bends.Count > 0)
                items.Add(new GeometryPart("Bends", colour, Openings.Combine(bends, "bend"), null, "bend:" + role));
            plan.Add(new PlanItem("symbol", false, Spots(part)));
        }
        foreach ((Entity branch, double station) in BranchesOf(m, run.Id))
        {
            (Vec2 foot, int _, Vec2 dir) = Pipes.AtStation(Points(run), station);
            // The tee is placed at the trunk's own height at the branch's station.
            double trunkZ = ZAt(line, foot);         // the branch meets the trunk, so it sits where it does
            Vec3 across = new(-dir.Y, dir.X, 0), over = new(foot.X, foot.Y, trunkZ);
            if (Pipes.Tube(over - across * (radius * 1.6), over + across * (radius * 1.6), radius * 1.15, 0,
                           "tee") is { } body) items.Add(new GeometryPart("Tee", colour, body, null, "tee:" + branch.Id));
            // A short bar across the trunk with a tick toward the run direction marks the tee in
            // plan.
            plan.Add(new PlanItem("heavy", true, [foot + across.Xy * 0.03, foot - across.Xy * 0.03,
                foot - across.Xy * 0.03 + dir * 0.03, foot + across.Xy * 0.03 + dir * 0.03]));
        }
        foreach (Sleeves.Sleeve hole in Sleeves.Of(m, run, s, line))
        {
            if (Pipes.Tube(hole.A, hole.B, hole.Diameter / 2, 0, "sleeve") is { } body)
                items.Add(new GeometryPart("Sleeve", "#7f8c8d", body, null, "sleeve:" + hole.WallId));
            Vec2 axis = (hole.B.Xy - hole.A.Xy).Normalized();
            // Sleeve ends are marked by bars at least 0.04 long each way, or the sleeve diameter
            // when larger.
            Vec2 end = new Vec2(-axis.Y, axis.X) * Math.Max(0.04, hole.Diameter);
            plan.Add(new PlanItem("symbol", false, [hole.A.Xy + end, hole.A.Xy - end]));
            plan.Add(new PlanItem("symbol", false, [hole.B.Xy + end, hole.B.Xy - end]));
        }
        plan.Add(new PlanItem("hit", false, Spots(line)));
        return new ElementGeometry(items, plan, line);
    }

    private static List<Vec2> Spots(List<Vec3> line)
    {
        var spots = new List<Vec2>();
        foreach (Vec3 p in line)
            if (spots.Count == 0 || (p.Xy - spots[^1]).Length > 1e-9) spots.Add(p.Xy);
        return spots;
    }

    /// <summary>The run offset across at every vertex — the paired line: one offset per distinct spot,
    /// so the two ends of a double bend keep apart instead of collapsing into one corner.</summary>
    internal static List<Vec3> Shift(List<Vec3> line, double offset)
    {
        var spots = new List<Vec2>();
        var spotOf = new int[line.Count];
        for (int i = 0; i < line.Count; i++)
        {
            if (spots.Count == 0 || (line[i].Xy - spots[^1]).Length > 1e-9) spots.Add(line[i].Xy);
            spotOf[i] = spots.Count - 1;
        }
        // A line with one plan spot, a purely vertical line, is returned unshifted.
        if (spots.Count < 2) return line;
        var flat = Pipes.Offset(spots, offset);
        return [.. line.Select((p, i) => new Vec3(flat[spotOf[i]].X, flat[spotOf[i]].Y, p.Z))];
    }

    public static IEnumerable<QuantitySet> Quantities(Entity run, ElementGeometry g, IModelView m)
    {
        Setting s = SettingOf(m, run);
        List<Vec3> line = Centreline(m, run, s, out _);
        double length = 0;
        // Length follows the 3D centreline, so drops and slopes count; PipeLength doubles it for a
        // pair.
        for (int i = 1; i < line.Count; i++) length += (line[i] - line[i - 1]).Length;
        yield return new QuantitySet("Zensaren_Mep", new[]
        {
            new Quantity("Length", length, "LENGTH"), new Quantity("PipeLength", s.Pair ? 2 * length : length, "LENGTH"),
            new Quantity("Size", s.Size, "LENGTH")
        });
    }

    private static List<Vec2> PointsArg(JsonNode? n)
    {
        var pts = (n as JsonArray)?.Select((p, i) => Args.PointOf(p)).ToList() ?? [];
        // Fewer than two readable points, or no array at all, is refused.
        if (pts.Count < 2) throw new CommandException("A run needs at least two points [[x, y], …].");
        return pts;
    }

    private static void ConnectEnd(ICommandContext ctx, Entity run, string end, JsonNode? spec)
    {
        if (spec is not JsonObject o) return;
        if ((string?)o["nodeId"] is string nodeId)
        {
            Entity node = ctx.Model.Get(nodeId) ?? throw new CommandException("There is no such node.");
            if (!Nodes.IsNode(node)) throw new CommandException($"„{node.Name}” is not a node of a system.");
            Connect(ctx, run, end, node, (string?)o["port"]);
            return;
        }
        if ((string?)o["runId"] is string runId)
        {
            Entity trunk = ctx.Model.Get(runId) ?? throw new CommandException("There is no such run.");
            if (!IsRun(trunk)) throw new CommandException("Not a run.");
            // `at` drops the new end onto the trunk near a point; `station` names it directly.
            double station = Json.Number(o["station"]) is double sn ? sn
                : Args.TryPoint(o["at"]) is { } at ? Pipes.Nearest(Points(trunk), at).Station
                : Pipes.Nearest(Points(trunk), Points(run)[end == "start" ? 0 : ^1]).Station;
            ConnectToRun(ctx, run, end, trunk, station);
        }
    }

    /// <summary>The laid path the tool wants — the same one a drawn run would follow.</summary>
    private static List<Vec2> Lay(string service, string material, IReadOnlyList<Vec2> pts)
        => MepHooks.Laying?.Lay(service, material, pts) ?? [.. pts];

    public static Entity Draw(ICommandContext ctx, Entity system, string storeyId, JsonObject a)
    {
        string service = Systems.Service(system);
        var attrs = new JsonObject
        {
            ["systemId"] = system.Id,
            ["points"] = J(Lay(service, (string?)a["material"] ?? Systems.Of(system).Material, PointsArg(a["points"])))
        };
        foreach (string key in new[] { "elevation", "size", "separation", "slope", "height", "cover", "offset" })
            if (Json.Number(a[key]) is double v) attrs[key] = v;
        if (a["warningTape"] is JsonValue w && w.TryGetValue<bool>(out bool tape)) attrs["warningTape"] = tape;
        if ((string?)a["along"] is string d && d.Length > 0) attrs["along"] = d;
        // Levels are kept only when they match the laid point count, which can differ from the
        // given points.
        if (a["levels"] is JsonArray lv && lv.Count == ((JsonArray)attrs["points"]!).Count)
            attrs["levels"] = lv.DeepClone();
        if ((string?)a["plane"] is "floor" or "ceiling" or "wall") attrs["plane"] = (string?)a["plane"];
        if (a["pair"] is JsonValue pr && pr.TryGetValue<bool>(out bool pair)) attrs["pair"] = pair;
        if ((string?)a["material"] is string material && material.Length > 0) attrs["material"] = material;
        // The default name numbers runs by how many the system already has, so deleted runs can
        // repeat a number.
        int n = Of(ctx.Model, system.Id).Count() + 1;
        string id = ctx.NewId();
        string cls = Services.RunClass(service);
        string name = (string?)a["name"] ?? $"{Services.Label(service)} run {n}";
        var run = new Entity(id, cls, name.Length > 0 ? name : $"{Services.Label(service)} run {n}", attrs,
            PredefinedType: "RIGIDSEGMENT");
        ctx.Add(run);
        Spatial.Contain(ctx, storeyId, run.Id);
        // Ends connect after the run is added and contained, as connecting reads it from the
        // model.
        ConnectEnd(ctx, run, "start", a["start"]);
        ConnectEnd(ctx, run, "end", a["end"]);
        // Read back because connecting can replace the run.
        return ctx.Model.Get(run.Id)!;
    }

    /// <summary>The label of a run's class.</summary>
    public static string Label(string cls) => cls switch
    {
        "IfcDuctSegment" => "Duct run", "IfcCableSegment" => "Cable run", _ => "Pipe run"
    };

    public static void Register(IModuleRegistry r)
    {
        r.Command("drawRun", "Draw run", (ctx, a) =>
        {
            Entity system = Systems.Require(ctx.Model, (string?)a["systemId"]);
            string? storeyId = (string?)a["storeyId"];
            Entity storey = storeyId is null
                ? Spatial.Storeys(ctx.Model).FirstOrDefault() ?? throw new CommandException("The project has no storey.")
                : Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");
            Entity n = Draw(ctx, system, storey.Id, a);
            return new JsonObject { ["id"] = n.Id };
        });

        r.Command("connect", "Connect run", (ctx, a) =>
        {
            Entity run = ctx.Model.Get((string?)a["runId"] ?? "") ?? throw new CommandException("Which run?");
            if (!IsRun(run)) throw new CommandException("Not a run.");
            string end = (string?)a["end"] ?? "end";
            // `to` is either { "nodeId": id, "port": key? } or { "runId": id, "station"|"at": … }.
            ConnectEnd(ctx, run, end, a["to"] ?? a);
            return null;
        });

        r.Command("disconnect", "Disconnect run", (ctx, a) =>
        {
            Entity run = ctx.Model.Get((string?)a["runId"] ?? "") ?? throw new CommandException("Which run?");
            Disconnect(ctx, run, (string?)a["end"] ?? "end");
            return null;
        });

        r.Command("setRunLevels", "Run elevations", (ctx, a) =>
        {
            Entity run = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which run?");
            if (!IsRun(run)) throw new CommandException("Not a run.");
            int count = Points(run).Count;
            var levels = a["levels"] as JsonArray;
            // One entry per stored point is required; an all-null list removes the levels.
            if (levels is null || levels.Count != count)
                throw new CommandException($"One elevation per point ({count}), or null.");
            var attrs = run.CloneAttrs();
            if (levels.Any(x => Json.Number(x) is not null))
                attrs["levels"] = new JsonArray(levels.Select(x => Json.Number(x) is { } z ? (JsonNode)Math.Round(z, 4) : null).ToArray());
            else attrs.Remove("levels");
            ctx.Replace(run.With(attrs: attrs));
            return null;
        });

        r.Command("setRunPoints", "Move run", (ctx, a) =>
        {
            Entity run = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which run?");
            if (!IsRun(run)) throw new CommandException("Not a run.");
            SetRoute(ctx, run, PointsArg(a["points"]), a["levels"] as JsonArray);
            return null;
        });
        RegisterRouteEdits(r);
    }
}
