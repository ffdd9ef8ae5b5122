using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Laying a service out in plan: a new system with its source, a first endpoint and the run between
/// them; a node connected to the nearest run (or chained on to the last device of a loop); a detection loop
/// closed back to its panel; a handle added to a run; the fittings a run needs.</summary>
public static class Layout
{
    /// <summary>What a new system of a service starts with: its source, the endpoint placed with it, and
    /// the endpoints it serves.</summary>
    public sealed record Template(string Service, string Source, string Endpoint, IEnumerable<string> Endpoints);

    public static IReadOnlyList<Template> Templates { get; } =
    [
        new("heating", "boiler", "radiator", ["radiator"]),
        new("coldWater", "waterMeter", "basin", ["basin", "waterHeater"]),
        new("hotWater", "waterHeater", "basin", ["basin"]),
        new("drainage", "stack", "basin", ["basin"]),
        new("gas", "gasMeter", "cooker", ["cooker", "boiler"]),
        new("fuelOil", "oilTank", "oilBoiler", ["oilBoiler"]),
        new("supplyAir", "fan", "diffuser", ["diffuser"]),
        new("extractAir", "fan", "diffuser", ["diffuser"]),
        new("electrical", "panel", "outlet", ["outlet", "light", "switch"]),
        new("fireAlarm", "firePanel", "smokeDetector", ["smokeDetector", "heatDetector", "callPoint", "sounder"]),
        new("fireWater", "firePump", "hydrant", ["hydrant", "sprinkler"]),
    ];

    public static (Entity System, Entity Source, Entity End, Entity? Run) PlaceSystem(ICommandContext ctx, string service,
        string storeyId, Vec2 at, string? name, Vec2? to)
    {
        var template = Templates.FirstOrDefault(t => t.Service == service)
            ?? throw new CommandException($"There is no service „{service}” to lay out.");
        int n = Systems.All(ctx.Model).Count(s => Systems.Service(s) == service) + 1;
        var system = new Entity(ctx.NewId(), Systems.Class, name is { Length: > 0 } ? name : $"{Services.Label(service)} {n}",
            new JsonObject { ["service"] = service }, "NOTDEFINED");
        ctx.Add(system);
        var endAt = to ?? at + new Vec2(3, 0);
        var source = Nodes.Place(ctx, system, Roles.Require(template.Source), storeyId, new JsonObject { ["x"] = at.X, ["y"] = at.Y });
        var end = Nodes.Place(ctx, system, Roles.Require(template.Endpoint), storeyId, new JsonObject { ["x"] = endAt.X, ["y"] = endAt.Y });
        var run = Connect(ctx, ctx.Model.Get(system.Id), ctx.Model.Get(end.Id));
        return (ctx.Model.Get(system.Id)!, ctx.Model.Get(source.Id)!, ctx.Model.Get(end.Id)!, run);
    }

    /// <summary>Connects a node to its system: a chained device follows on from the last open device of
    /// its chain (the source's free port at first); any other node branches off the nearest run, or is
    /// fed from a source with a free port when the system has no run yet. Null where nothing is free.</summary>
    public static Entity? Connect(ICommandContext ctx, Entity? system, Entity? node)
    {
        if (system is null || node is null || Nodes.RoleOf(node) is not { } role) return null;
        var m = ctx.Model;
        string service = Systems.Service(system);
        if (!role.Ports.Any(p => p.Takes(service) && !Runs.PortTaken(m, node, p.Key))) return null;
        var to = Runs.PickPort(m, node, service, "end", null);
        Vec2 port = Nodes.Port(m, node, to.Key)!.At.Xy;
        // A paired run's end is laid halfway between the pair's two ports: the run is aimed there.
        if (Systems.Of(system).Pair && to.Pair is { } pair && Nodes.Port(m, node, pair) is { } other) port = (port + other.At.Xy) * 0.5;
        var storey = Spatial.StoreyOf(m, node.Id) ?? throw new CommandException("The node stands on no storey.");
        var others = Nodes.Of(m, system.Id).Where(x => x.Id != node.Id).ToList();

        Entity? from = null;
        bool chained = role.Chain == service;
        if (chained)
            from = others.Where(x => Nodes.RoleOf(x)!.Chain is not null && Runs.OnNode(m, x.Id).Any() && FreePort(m, x, service, Flow.Out) is not null)
                       .OrderBy(x => (Nodes.Position(x) - port).Length).FirstOrDefault();
        var runs = Runs.Of(m, system.Id).Where(r => Runs.Points(r).Count >= 2).ToList();
        if (!chained && runs.Count > 0)
        {
            var trunk = runs.OrderBy(r => Pipes.Nearest(Runs.Points(r), port).Distance).First();
            var (station, _) = Pipes.Nearest(Runs.Points(trunk), port);
            Vec2 foot = Pipes.AtStation(Runs.Points(trunk), station).At;
            return Link(ctx, system, storey.Id, Route(foot, port), new JsonObject { ["runId"] = trunk.Id, ["station"] = station }, node, to.Key);
        }
        // A source that only takes in (a soil stack, an extract fan) feeds from its inlet.
        from ??= others.Where(x => Nodes.RoleOf(x)!.KindIn(service) == "source" && Exit(x) is not null).FirstOrDefault();
        if (from is null) return null;
        var exit = Exit(from)!;
        return Link(ctx, system, storey.Id, Route(Nodes.Port(m, from, exit.Key)!.At.Xy, port),
            new JsonObject { ["nodeId"] = from.Id, ["port"] = exit.Key }, node, to.Key);

        RolePort? Exit(Entity source) => FreePort(m, source, service, Flow.Out) ?? FreePort(m, source, service, Flow.In);
    }

    /// <summary>A run drawn along the route from its start (a node's port, or a run's station) to the node's port.</summary>
    private static Entity Link(ICommandContext ctx, Entity system, string storeyId, JsonArray route, JsonObject start, Entity to, string port,
        string? name = null) => Runs.Draw(ctx, system, storeyId, new JsonObject
        {
            ["points"] = route, ["name"] = name, ["start"] = start, ["end"] = new JsonObject { ["nodeId"] = to.Id, ["port"] = port },
        });

    /// <summary>A free port of the node for the service, of that flow (or either way).</summary>
    private static RolePort? FreePort(IModelView m, Entity node, string service, Flow flow) =>
        Nodes.RoleOf(node)?.Ports.FirstOrDefault(p => p.Takes(service) && (p.Flow == flow || p.Flow == Flow.Both) && !Runs.PortTaken(m, node, p.Key));

    /// <summary>A route from a to b: straight where they line up, else along x and then along y.</summary>
    private static JsonArray Route(Vec2 a, Vec2 b) =>
        Runs.J(Math.Abs(a.X - b.X) < 1e-6 || Math.Abs(a.Y - b.Y) < 1e-6 ? [a, b] : [a, new Vec2(b.X, a.Y), b]);

    /// <summary>The detection loop brought back to its panel: from the open end of the chain (a device
    /// with a run in and none out) to the panel's free return. Null where there is no open end or free return.</summary>
    public static Entity? CloseLoop(ICommandContext ctx, Entity system)
    {
        var m = ctx.Model;
        string service = Systems.Service(system);
        var nodes = Nodes.Of(m, system.Id).ToList();
        var panel = nodes.FirstOrDefault(x => Nodes.RoleOf(x)!.KindIn(service) == "source"
            && Nodes.RoleOf(x)!.Ports.Any(p => p.Takes(service) && p.Flow == Flow.In && !Runs.PortTaken(m, x, p.Key)));
        if (panel is null) return null;
        var back = Nodes.RoleOf(panel)!.Ports.First(p => p.Takes(service) && p.Flow == Flow.In && !Runs.PortTaken(m, panel, p.Key));
        var open = nodes.Where(x => x.Id != panel.Id && Runs.OnNode(m, x.Id).Any() && FreePort(m, x, service, Flow.Out) is not null)
            .OrderByDescending(x => (Nodes.Position(x) - Nodes.Position(panel)).Length).FirstOrDefault();
        if (open is null) return null;
        var from = FreePort(m, open, service, Flow.Out)!;
        var storey = Spatial.StoreyOf(m, open.Id) ?? throw new CommandException("The device stands on no storey.");
        return Link(ctx, system, storey.Id, Route(Nodes.Port(m, open, from.Key)!.At.Xy, Nodes.Port(m, panel, back.Key)!.At.Xy),
            new JsonObject { ["nodeId"] = open.Id, ["port"] = from.Key }, panel, back.Key, "Loop return");
    }

    /// <summary>A new point on the run where it passes nearest to <paramref name="at"/>, to drag later.</summary>
    public static void InsertHandle(ICommandContext ctx, Entity run, Vec2 at)
    {
        var pts = Runs.Points(run);
        var (station, distance) = Pipes.Nearest(pts, at);
        if (distance > 0.5) throw new CommandException("A handle goes on the run.");
        var (p, leg, _) = Pipes.AtStation(pts, station);
        if (pts.Any(x => (x - p).Length < 1e-3)) throw new CommandException("The run has a point there already.");
        var next = new List<Vec2>(pts);
        next.Insert(leg + 1, p);
        var attrs = run.CloneAttrs();
        attrs["points"] = Runs.J(next);
        if (Runs.RemapLevels(pts, Runs.LevelsOf(run), next, Runs.SettingOf(ctx.Model, run).Elevation) is { } levels) attrs["levels"] = levels;
        ctx.Replace(run.With(attrs: attrs));
    }

    /// <summary>The bends a run turns (each corner of its laid line, drops included) and the tees its
    /// branches need, for each of a pair's two pipes.</summary>
    public static (int Bends, int Tees) FittingsOf(IModelView m, Entity run)
    {
        var s = Runs.SettingOf(m, run);
        var line = Pipes.Distinct(Runs.Centreline(m, run, s, out _));
        int bends = 0;
        for (int i = 1; i + 1 < line.Count; i++)
        {
            Vec3 a = line[i] - line[i - 1], b = line[i + 1] - line[i];
            if (a.Length > 1e-9 && b.Length > 1e-9 && Vec3.Cross(a.Normalized(), b.Normalized()).Length > 1e-6) bends++;
        }
        int pipes = s.Pair ? 2 : 1;
        return (bends * pipes, Runs.BranchesOf(m, run.Id).Count() * pipes);
    }
}
