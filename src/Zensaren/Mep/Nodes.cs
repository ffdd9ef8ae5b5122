using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The generic equipment module.
/// It owns the <c>role</c> trait and everything that reads it: enumeration, geometry, ports,
/// the rise's run, the plan symbols, the flue classes. The roles get their meaning from
/// <see cref="Roles"/>.</summary>
public static class Nodes
{
    /// <summary>An entity is a node when it carries a known role. Everything below is
    /// decided by that one fact, never by the class or the system.</summary>
    public static Role? RoleOf(Entity e) => Roles.Get(e.Str("role"));

    /// <summary>
    /// All three checks must pass: a role or system id present but a role unknown to Roles still
    /// makes the entity not a node.
    /// </summary>
    public static bool IsNode(Entity e) =>
        e.Attrs.ContainsKey("role") && e.Attrs.ContainsKey("systemId") && RoleOf(e) is not null;

    public static IEnumerable<Entity> Of(IModelView m, string systemId)
    {
        // Nodes can live under any role's express class, so every class is searched and the node
        // test filters the rest out.
        return Classes.SelectMany(m.OfClass).Where(e => IsNode(e) && e.Str("systemId") == systemId);
    }

    public static IEnumerable<Entity> All(IModelView m)
    {
        return Classes.SelectMany(m.OfClass).Where(IsNode);
    }

    // ── Placement: plan (x, y, rotation, toStorey) + the host's elevation + own rise ──

    public static Vec2 Position(Entity e) => new(e.Num("x"), e.Num("y"));
    /// <summary>
    /// Rotation is stored in degrees and used in radians: 90 gives π/2.
    /// </summary>
    public static double Rotation(Entity e) => e.Num("rotation") * Math.PI / 180;
    public static Vec3 Size(Entity e, Role role) =>
        new(e.NumOrNull("width") ?? role.Size.X, e.NumOrNull("depth") ?? role.Size.Y, e.NumOrNull("height") ?? role.Size.Z);
    /// <summary>Rise above the host's level.</summary>
    public static double Elevation(Entity e, Role role) => e.NumOrNull("elevation") ?? role.Elevation;

    /// <summary>The level the element stands on — one rule (Platform.Spatial.Elevation).</summary>
    public static double StoreyZ(IModelView m, Entity e) => Spatial.Elevation(m, e);

    /// <summary>Position the module was designed for → world coordinates: turn about z by
    /// the rotation, then lift onto the host's floor.</summary>
    public static Vec3 ToWorld(IModelView m, Entity e, Role role, Vec3 local)
    {
        var p = Position(e);
        double c = Math.Cos(Rotation(e)), s = Math.Sin(Rotation(e));
        // A standard rotation about z: with rotation 90, local (1, 0) lands at position + (0, 1),
        // and the height is storey level plus the node's rise plus the local z.
        return new Vec3(p.X + local.X * c - local.Y * s, p.Y + local.X * s + local.Y * c, StoreyZ(m, e) + Elevation(e, role) + local.Z);
    }

    /// <summary>A direction the module was designed for, turned into world space.</summary>
    static Vec3 TurnDir(Entity e, Vec3 d)
    {
        double c = Math.Cos(Rotation(e)), s = Math.Sin(Rotation(e));
        // Same turn as ToWorld but with no translation or lift, so port directions stay unit
        // vectors and z is untouched.
        return new Vec3(d.X * c - d.Y * s, d.X * s + d.Y * c, d.Z);
    }

    // ── Connection of things: ports ──

    /// <summary>World-space attachment points of a placed node — derived, never stored.</summary>
    public static IReadOnlyList<NodePort> Ports(IModelView m, Entity e)
    {
        var role = RoleOf(e);
        if (role is null) return [];
        var ports = new List<NodePort>();
        foreach (var p in role.Ports)
        {
            var at = ToWorld(m, e, role, p.At);
            // A rise's top port is lifted to the run's computed top, so it follows the receiving
            // storey rather than the role's declared offset.
            if (role.IsRise && p.Key == "top") at = new Vec3(at.X, at.Y, RiseTop(m, e));
            ports.Add(new NodePort(e.Id, p, at, TurnDir(e, p.Dir)));
        }
        return ports;
    }

    /// <summary>Where the run reaches: the receiving storey's level plus <c>toElevation</c>.</summary>
    public static double RiseTop(IModelView m, Entity e)
    {
        // A picked storey counts only when it resolves to an IfcBuildingStorey; the top is then
        // that storey's elevation plus toElevation, falling back to the rise role's own elevation.
        if (e.Str("toStoreyId") is { } toStoreyId && m.Get(toStoreyId) is { Class: "IfcBuildingStorey" } storey)
            return storey.Num("elevation") + (e.NumOrNull("toElevation") ?? Elevation(e, Roles.Require("rise")));
        // With no storey picked or the pick not a storey, the top is measured from the node's own
        // storey, and without toElevation it defaults to the rise role's elevation plus 2, so an
        // unspecified riser still climbs 2 m above its base.
        return StoreyZ(m, e) + (e.NumOrNull("toElevation") ?? Elevation(e, Roles.Require("rise")) + 2);
    }

    /// <summary>
    /// Returns null when the role declares no port with that key.
    /// </summary>
    public static NodePort? Port(IModelView m, Entity e, string key) =>
        Ports(m, e).FirstOrDefault(p => p.Port.Key == key);

    /// <summary>The symbol colour the module was drawn in.</summary>
    public static string Color(Role role) => role.Kind switch
    {
        "source" => "#8a8f98",
        "inline" => "#b0803a",
        "rise" => "#6f7f99",
        _ => "#dcdcdc",
    };

    /// <summary>How the node appears: a body per part (each with its own colour, so circuits
    /// read as pipe while casings stay grey), a pipe stub out of every port, and a plan symbol.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        var role = RoleOf(e);
        if (role is null) return new ElementGeometry([], Diagnostics: ["A node needs its role."]);
        var parts = new List<GeometryPart>();

        // A rise's body is its run; every other node's body is the module itself, built by
        // its own declared solids and each in its own colour.
        var size = Size(e, role);
        if (role.IsRise)
        {
            var system = m.Get(e.Str("systemId") ?? "");
            // The run's radius is half the system's pipe size, so a riser is drawn as thick as the
            // pipes it carries.
            double r = (system is not null ? Systems.Of(system).Size : 0.02) / 2;
            var foot = ToWorld(m, e, role, Vec3.Zero);
            var top = new Vec3(foot.X, foot.Y, RiseTop(m, e));
            // The tube is always built from the lower end to the higher, so a riser that drops
            // below its base still yields a tube; the default radius is 10 mm when the system
            // can't be found.
            if (Pipes.Tube(top.Z > foot.Z ? foot : top, top.Z > foot.Z ? top : foot, r, 0, "riser") is { } tube)
                parts.Add(new GeometryPart("Riser", "#6f7f99", tube, null, "riser"));
        }
        else
        {
            foreach (var piece in Bodies.Of(m, e, role, size))
                parts.Add(new GeometryPart(piece.Label, piece.Color, piece.Solid, null, piece.Key));
            // A stub out of each port so an unconnected node still shows where things meet.
            foreach (var port in Ports(m, e))
                if (Pipes.Tube(port.At, port.At + port.Dir * 0.05, Math.Max(0.008, (port.Port.Size > 0 ? port.Port.Size : 0.02) / 2), 8, "port") is { } stub)
                    parts.Add(new GeometryPart("Port " + port.Port.Key, "#5a5a5a", stub, null, $"port:{port.Port.Key}"));
        }

        // The plan symbol is the declared shape read down; the footprint is the position
        // and every port's attachment point.
        var items = Symbol(m, e, role, size);
        // The footprint always includes the position, so a role with no ports still has one point.
        var footprint = new List<Vec3> { ToWorld(m, e, role, Vec3.Zero) };
        footprint.AddRange(Ports(m, e).Select(p => p.At));
        return new ElementGeometry(parts, Plan: items, Points: footprint);
    }

    /// <summary>The symbol chart: the conventional plan for each shape, in the module's own
    /// frame.</summary>
    static List<PlanItem> Symbol(IModelView m, Entity e, Role role, Vec3 size)
    {
        var items = new List<PlanItem>();
        double w = size.X / 2, d = size.Y / 2;
        Vec2 B(double x, double y) => ToWorld(m, e, role, new Vec3(x, y, 0)).Xy;
        List<Vec2> Ell(double r) => Chords.Ring(new Vec2(0, 0), r).Select(q => B(q.X, q.Y)).ToList();
        // The rotated plan footprint itself, clickable: the generic frame a runner gets.
        var outline = new[] { B(-w, -d), B(w, -d), B(w, d), B(-w, d) };
        // The hit outline is added before any symbol so every role, including rise, stays
        // selectable by its footprint.
        items.Add(new PlanItem("hit", true, outline));

        switch (role.Symbol)
        {
            case "rise":
                // A riser reads as the stack symbol — a disc — hollow when it climbs, solid
                // when it drops back down into the floor.
                double top = RiseTop(m, e);
                // Hollow versus crossed is decided by comparing the top with the base height, so a
                // toStorey below flips the symbol.
                bool up = top > ToWorld(m, e, role, Vec3.Zero).Z;
                items.Add(new PlanItem("symbol", true, Ell(0.06)));
                if (up) items.Add(new PlanItem("heavy", true, Ell(0.015)));
                else { items.Add(new PlanItem("symbol", false, [B(-0.042, -0.042), B(0.042, 0.042)])); items.Add(new PlanItem("symbol", false, [B(-0.042, 0.042), B(0.042, -0.042)])); }
                break;
            case "valve":
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, d), B(w, -d), B(-w, d)]));
                break;
            case "meter":
                items.Add(new PlanItem("symbol", true, Ell(Math.Min(w, d))));
                items.Add(new PlanItem("symbol", false, [B(-w, 0), B(-Math.Min(w, d), 0)]));
                items.Add(new PlanItem("symbol", false, [B(Math.Min(w, d), 0), B(w, 0)]));
                break;
            case "boiler":
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, -d), B(w, d)]));
                break;
            case "radiator":
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, 0), B(w, 0)]));
                break;
            case "outlet":
                items.Add(new PlanItem("symbol", true, Ell(0.05)));
                items.Add(new PlanItem("symbol", false, [B(0, 0.05), B(0, 0.12)]));
                items.Add(new PlanItem("symbol", false, [B(-0.05, 0.12), B(0.05, 0.12)]));
                break;
            case "light":
                items.Add(new PlanItem("symbol", true, Ell(0.06)));
                items.Add(new PlanItem("symbol", false, [B(-0.042, -0.042), B(0.042, 0.042)]));
                items.Add(new PlanItem("symbol", false, [B(-0.042, 0.042), B(0.042, -0.042)]));
                break;
            case "switch":
                items.Add(new PlanItem("symbol", true, Ell(0.04)));
                items.Add(new PlanItem("symbol", false, [B(0.028, 0.028), B(0.1, 0.1)]));
                items.Add(new PlanItem("symbol", false, [B(0.1, 0.1), B(0.14, 0.07)]));
                break;
            case "fan":
                items.Add(new PlanItem("symbol", true, Ell(Math.Min(w, d))));
                items.Add(new PlanItem("symbol", true, [B(-0.05, -0.06), B(0.08, 0), B(-0.05, 0.06)]));
                break;
            case "diffuser": // a square grille with a diagonal
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, -d), B(w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, d), B(w, -d)]));
                break;
            case "stack":
                items.Add(new PlanItem("heavy", true, Ell(0.055)));
                break;
            case "cap":
                items.Add(new PlanItem("heavy", false, [B(0, -0.04), B(0, 0.04)]));
                break;
            case "coupling":
                items.Add(new PlanItem("symbol", false, [B(-w, -d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(w, -d), B(w, d)]));
                break;
            case "meterBox": // the enclosure: a bordered panel with a diagonal
                items.Add(new PlanItem("heavy", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, d), B(w, -d)]));
                break;
            case "regulator": // the valve's bowtie with a disc over it
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, d), B(w, -d), B(-w, d)]));
                items.Add(new PlanItem("symbol", true, Ell(Math.Min(w, d) * 0.6)));
                break;
            case "gasMeter": // a box with both diagonals
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, -d), B(w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, d), B(w, -d)]));
                break;
            case "gasCock":
                items.Add(new PlanItem("heavy", true, [B(-w, -d), B(w, d), B(w, -d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(0, 0), B(0, d * 1.8)]));
                break;
            case "flex": // a zigzag, lying along its own axis
                var zig = new List<Vec2>();
                // Eleven points across the full width: even steps sit on the axis, k = 1, 5, 9 go
                // up 25 mm and k = 3, 7 go down, giving a zigzag.
                for (int k = 0; k <= 10; k++) zig.Add(B(-w + 2 * w * k / 10, k % 2 == 0 ? 0 : k % 4 == 1 ? 0.025 : -0.025));
                items.Add(new PlanItem("symbol", false, zig));
                break;
            case "cooker": // a hob: the symbol with its four rings
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                foreach (var (kx, ky) in new[] { (-.5, -.5), (.5, -.5), (-.5, .5), (.5, .5) })
                    items.Add(new PlanItem("symbol", true, Chords.Ring(new Vec2(kx * w, ky * d), 0.08).Select(q => B(q.X, q.Y)).ToList()));
                break;
            case "waterHeater":
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", true, Ell(Math.Min(w, d) * 0.6)));
                break;
            case "tappingTee":
                items.Add(new PlanItem("heavy", true, Ell(0.07)));
                items.Add(new PlanItem("symbol", false, [B(-w, 0), B(w, 0)]));
                break;
            case "oilTank": // the boiler's box, with the liquid line
                items.Add(new PlanItem("heavy", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, -d * 0.4), B(w, -d * 0.4)]));
                break;
            case "oilFilter":
                items.Add(new PlanItem("symbol", true, [B(-w, 0), B(0, d), B(w, 0), B(0, -d)]));
                items.Add(new PlanItem("symbol", false, [B(0, -d), B(0, d)]));
                break;
            case "fillPoint":
                items.Add(new PlanItem("symbol", true, Ell(Math.Min(w, d))));
                items.Add(new PlanItem("symbol", true, [B(-w * 0.6, -d * 0.4), B(w * 0.6, -d * 0.4), B(0, d * 0.6)]));
                break;
            case "ventCap": // the cap, a bar across
                items.Add(new PlanItem("symbol", true, Ell(Math.Min(w, d))));
                // Both ends use w, so the bar is a 45° diagonal sized by the width alone.
                items.Add(new PlanItem("symbol", false, [B(-w, w), B(w, -w)]));
                break;
            case "firePanel":
                items.Add(new PlanItem("heavy", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", true, [B(-w * 0.6, -d * 0.5), B(w * 0.6, -d * 0.5), B(w * 0.6, d * 0.5), B(-w * 0.6, d * 0.5)]));
                items.Add(new PlanItem("symbol", false, [B(-w * 0.6, -d * 0.5), B(w * 0.6, d * 0.5)]));
                break;
            case "smokeDetector":
                items.Add(new PlanItem("symbol", true, Ell(0.15)));
                items.Add(new PlanItem("symbol", true, Ell(0.08)));
                items.Add(new PlanItem("heavy", true, Ell(0.025)));
                break;
            case "heatDetector":
                items.Add(new PlanItem("symbol", true, Ell(0.15)));
                items.Add(new PlanItem("symbol", false, [B(0, -0.03), B(0, 0.1)]));
                // A ten-point ring of radius 35 mm centred 60 mm below the origin, at the foot of
                // the stem.
                items.Add(new PlanItem("heavy", true, Enumerable.Range(0, 10).Select(k => B(0.035 * Math.Cos(2 * Math.PI * k / 10), -0.06 + 0.035 * Math.Sin(2 * Math.PI * k / 10))).ToList()));
                break;
            case "callPoint":
                items.Add(new PlanItem("symbol", true, [B(-0.1, -0.1), B(0.1, -0.1), B(0.1, 0.1), B(-0.1, 0.1)]));
                items.Add(new PlanItem("heavy", true, Ell(0.035)));
                break;
            case "sounder":
            case "sounderBeacon":
                items.Add(new PlanItem("symbol", true, [
                    B(-0.12, -0.05), B(-0.04, -0.05), B(0.1, -0.13), B(0.1, 0.13), B(-0.04, 0.05), B(-0.12, 0.05)]));
                // A sounder-beacon reuses the sounder's horn and adds three rays at -0.6, 0 and
                // 0.6 radians, from 0.14 to 0.2 m out.
                if (role.Symbol == "sounderBeacon")
                    foreach (var angle in new[] { -0.6, 0.0, 0.6 })
                        items.Add(new PlanItem("symbol", false, [
                            B(0.14 * Math.Cos(angle), 0.14 * Math.Sin(angle)), B(0.2 * Math.Cos(angle), 0.2 * Math.Sin(angle))]));
                break;
            case "fireTank": // the box with its over/under liquid levels
                items.Add(new PlanItem("heavy", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", false, [B(-w, -d * 0.4), B(w, -d * 0.4)]));
                items.Add(new PlanItem("symbol", false, [B(-w * 0.2, d * 0.1), B(w * 0.2, d * 0.1)]));
                break;
            case "firePump":
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("symbol", true, Ell(Math.Min(w, d) * 0.7)));
                items.Add(new PlanItem("heavy", true, [B(-Math.Min(w, d) * 0.4, -Math.Min(w, d) * 0.5),
                    B(Math.Min(w, d) * 0.7, 0), B(-Math.Min(w, d) * 0.4, Math.Min(w, d) * 0.5)]));
                break;
            case "hydrant":
                items.Add(new PlanItem("heavy", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                // A ring of twenty points inside the box.
                items.Add(new PlanItem("symbol", true, Enumerable.Range(0, 20).Select(k => B(Math.Min(w, d) * 0.7 * Math.Cos(2 * Math.PI * k / 20), Math.Min(w, d) * 0.7 * Math.Sin(2 * Math.PI * k / 20))).ToList()));
                break;
            case "externalHydrant":
                items.Add(new PlanItem("heavy", true, Ell(Math.Min(w, d))));
                items.Add(new PlanItem("symbol", false, [B(-w * 1.4, 0), B(w * 1.4, 0)]));
                break;
            case "breechingInlet": // a chevron with its stem
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                items.Add(new PlanItem("heavy", false, [B(-w * 0.7, -d), B(0, d * 0.2), B(w * 0.7, -d)]));
                items.Add(new PlanItem("heavy", false, [B(0, d * 0.2), B(0, d)]));
                break;
            case "sprinkler":
                items.Add(new PlanItem("symbol", true, Ell(0.06)));
                foreach (var halfTurns in new[] { 0.25, 0.75, 1.25, 1.75 })
                    items.Add(new PlanItem("symbol", false, [B(0.06 * Math.Cos(halfTurns * Math.PI), 0.06 * Math.Sin(halfTurns * Math.PI)), B(0.11 * Math.Cos(halfTurns * Math.PI), 0.11 * Math.Sin(halfTurns * Math.PI))]));
                break;
            default:
                items.Add(new PlanItem("symbol", true, [B(-w, -d), B(w, -d), B(w, d), B(-w, d)]));
                break;
        }

        double reach = Coverage(e, role);
        // The reach ring is drawn only for a positive radius, so roles with no coverage get none.
        if (reach > 0) items.Add(new PlanItem("reach", true, Ell(reach)));
        // Each horizontal port gets a short tick from its attachment point along its
        // direction, so every pipe can be seen to plug into something.
        foreach (var port in Ports(m, e))
            if (Math.Abs(port.Dir.Z) < 0.9)
                items.Add(new PlanItem("symbol", false, [port.At.Xy, port.At.Xy + port.Dir.Xy * 0.06]));
        return items;
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var role = RoleOf(e);
        if (role is null) yield break;
        var rows = new List<Quantity> { new("Count", 1, "COUNT") };
        // Duty is listed when the role has one or the instance sets one, so an explicit 0 still
        // appears.
        if (role.Duty > 0 || e.NumOrNull("duty") is not null)
            rows.Add(new Quantity("Duty", e.NumOrNull("duty") ?? role.Duty, "COUNT", role.DutyUnit is { } unit ? $"Duty ({unit})" : "Duty"));
        double use = Consumption(e, role);
        if (use > 0)
            rows.Add(new Quantity("Consumption", use, "COUNT",
                role.EndpointFor == "fuelOil" || role.Ports.Any(p => p.Service == "fuelOil") ? "Consumption (L/h)" : "Consumption (m³/h)"));
        // Length is the absolute gap between base and top, so a riser running down still counts
        // positive.
        if (role.IsRise) rows.Add(new Quantity("Length", Math.Abs(RiseTop(m, e) - (StoreyZ(m, e) + Elevation(e, role))), "LENGTH"));
        yield return new QuantitySet("Zensaren_Mep", rows);
    }

    /// <summary>The radius a node's symbol draws as its reach: its own coverage, else the
    /// length its hose and compact jet allow — the standpipe reach.</summary>
    public static double Coverage(Entity e, Role role)
    {
        // An instance coverage wins even over a hose reach, and negative values clamp to 0.
        if (e.NumOrNull("coverage") is { } c) return Math.Max(0, c);
        if (role.HoseLength > 0)
            return Math.Max(0, (e.NumOrNull("hoseLength") ?? role.HoseLength) + (e.NumOrNull("jetLength") ?? role.JetLength));
        return role.Coverage;
    }

    /// <summary>How much an appliance draws, chosen by the instance or its role — any node
    /// may carry a draw (a pump's flow, a fan's, a light's).</summary>
    public static double Consumption(Entity e, Role role) => e.NumOrNull("consumption") ?? role.Consumption;

    /// <summary>The flue classes, decided per instance by its attribute.</summary>
    public static string Flue(Entity e, Role role) => e.Str("flue") is "A" or "B" or "C" ? e.Str("flue")! : role.Flue;

    // ── Placing ──

    /// <summary>Place a node: its role, the system it belongs to, and where it stands.
    /// The class is the role's — Zensaren.Mep names no foreign express class.</summary>
    public static Entity Place(ICommandContext ctx, Entity system, Role role, string storeyId, JsonObject a)
    {
        string service = Systems.Service(system);
        // A role with no port that takes the system's service is refused before anything is
        // written, so a node never joins a system it cannot connect to.
        if (!role.Ports.Any(p => Roles.Takes(p, service)))
            throw new CommandException($"A {role.Label.ToLowerInvariant()} has no port for {Services.Label(service).ToLowerInvariant()}.");
        var put = new JsonObject { ["role"] = role.Id, ["systemId"] = system.Id, };
        // Position is required and the command fails without x or y; rotation defaults to 0
        // degrees.
        put["x"] = Zensaren.Model.Json.Number(a["x"]) ?? throw new CommandException("Where? (x, y)");
        put["y"] = Zensaren.Model.Json.Number(a["y"]) ?? throw new CommandException("Where? (x, y)");
        put["rotation"] = Zensaren.Model.Json.Number(a["rotation"]) ?? 0;
        // Only numeric values are copied; a non-numeric entry is left out rather than stored.
        foreach (var key in new[] { "elevation", "width", "depth", "height", "duty", "toElevation", "consumption", "capacity", "coverage", "hoseLength", "jetLength" })
            if (Zensaren.Model.Json.Number(a[key]) is { } v) put[key] = v;
        // Flue and placement are kept only when they are one of the listed values; anything else
        // leaves the attribute unset.
        if ((string?)a["flue"] is "A" or "B" or "C") put["flue"] = (string)a["flue"]!;
        if ((string?)a["placement"] is "indoor" or "outdoor" or "buried") put["placement"] = (string)a["placement"]!;
        // A buried run defaults to just under the slab: its height plus 600 mm of cover.
        if ((string?)put["placement"] == "buried" && put["elevation"] is null)
            put["elevation"] = -((Zensaren.Model.Json.Number(a["height"]) ?? role.Size.Z) + 0.6);
        if (role.ObjectType is not null) put["objectType"] = role.ObjectType;
        // A picked storey must exist as an IfcBuildingStorey, else the command fails rather than
        // storing a dangling id.
        if ((string?)a["toStoreyId"] is { } pick) put["toStoreyId"] = Spatial.Require(ctx.Model, pick, "IfcBuildingStorey").Id;
        if ((string?)a["name"] is { Length: > 0 }) put["name"] = (string)a["name"]!;
        // The default name counts nodes of the same role already in this system, so a third boiler
        // is numbered 3; a deleted node can leave the number repeated.
        int n = Of(ctx.Model, system.Id).Count(n => n.Str("role") == role.Id) + 1;
        var node = new Entity(ctx.NewId(), role.IfcClass, (string?)a["name"] is { Length: > 0 } nm ? nm : $"{role.Label} {n}", put, role.Predefined);
        ctx.Add(node);
        Spatial.Contain(ctx, storeyId, node.Id);
        return node;
    }

    /// <summary>The label a command dialog gives a node's role — the role's own.</summary>
    public static string Label(string cls) => Roles.All.First(x => x.IfcClass == cls).Label;

    /// <summary>Every role's express class — for the reader, the operations and the queries,
    /// so a module reads and acts as whatever role the user chose.</summary>
    public static readonly string[] Classes = Roles.All.Select(r => r.IfcClass).Distinct().ToArray();

    // ── The placement dialog: the shared fields ──

    public static readonly Zensaren.Platform.FieldDescriptor[] Fields =
    [
        new("role", "Role", "choice", Options: Roles.All.Select(x => x.Id).ToArray()),
        new("x", "X", "length"),
        new("y", "Y", "length"),
        new("rotation", "Rotation", "number", -360, 360),
        new("elevation", "Elevation", "length"),
        new("width", "Width", "length", 0.01),
        new("depth", "Depth", "length", 0.01),
        new("height", "Height", "length", 0.01),
        new("duty", "Duty", "number", 0),
        new("toElevation", "Goes to (elevation)", "length"),
        new("consumption", "Consumption", "number", 0),
        new("flue", "Appliance type (flue)", "choice", Options: ["A", "B", "C"]),
        new("placement", "Placement", "choice", Options: ["indoor", "outdoor", "buried"]),
        new("capacity", "Capacity (L)", "number", 0),
        new("coverage", "Coverage radius", "length", 0),
        new("hoseLength", "Hose length", "length", 0),
        new("jetLength", "Compact jet", "length", 0),
    ];
}
