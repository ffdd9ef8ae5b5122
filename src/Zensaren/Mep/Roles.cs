/*
 * Holds a fixed catalogue of every role a node may take and looks roles up by id. The helpers P,
 * Inline and Pair build each role's ports as positions and facings in the node's own frame, and
 * the All list uses them in its initializers. Get and Require scan that list for the first
 * matching id, and Require turns a miss into a command error. Port service checks go through
 * Takes, which defers to the port, so the valve, coupling, riser and diffuser ports declared for
 * "*" fit any service.
 */
using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>The roles a node may take, by id: the equipment of every service, with its ports.</summary>
public static class Roles
{
    /// <summary>
    /// Builds a port from its offset in the node's frame, so a catalogue entry can list coordinates
    /// inline; a port not sized here takes size 0.02 and is unpaired. A pair key names another port
    /// of the same role by its key, as flow and return do on the boilers. Flow.Both appears only on
    /// the riser, whose bottom and top ports share the origin and differ only in facing.
    /// </summary>
    private static RolePort P(string key, string service, Flow flow, double x, double y, double z, Vec3 dir, double size = 0.02, string? pair = null) =>
        new(key, service, flow, new Vec3(x, y, z), dir, size, pair);

    /// <summary>
    /// Unit facings for ports in the node's frame, z up: Down and Up along z, Left and Right along
    /// x, and Back along +y. No facing along -y is defined, so every port listed faces one of these
    /// five.
    /// </summary>
    private static readonly Vec3 Down = new(0, 0, -1), Up = new(0, 0, 1), Left = new(-1, 0, 0), Right = new(1, 0, 0), Back = new(0, 1, 0);

    /// <summary>An inline fitting: in on the left, out on the right.</summary>
    private static RolePort[] Inline(string service, double half, double size = 0.02) =>
        [P("in", service, Flow.In, -half, 0, 0, Left, size), P("out", service, Flow.Out, half, 0, 0, Right, size)];

    /// <summary>An end user of a service: supply in and return out, side by side, a pair.</summary>
    private static RolePort[] Pair(string service, string inKey, string outKey, double half, double z, Vec3 dir) =>
        [P(inKey, service, Flow.In, -half, 0, z, dir, pair: outKey), P(outKey, service, Flow.Out, half, 0, z, dir, pair: inKey)];

    /// <summary>
    /// Port layouts follow the body: the pump's Inline("heating", 0.1) puts in at x -0.1 facing
    /// left and out at x +0.1 facing right, the two ends of its 0.2 length. A radiator's Pair puts
    /// in and out at x -0.45 and +0.45, each naming the other, so Role.IsInline is false and it
    /// ends a run. A smoke detector is an endpoint with unpaired Inline ports, so IsInline holds
    /// and it sits on its loop. The boilers name a fuel in EndpointFor, so KindIn gives endpoint
    /// for that fuel and source for heating.
    /// </summary>
    public static IReadOnlyList<Role> All { get; } =
    [
        // heating
        new() { Id = "boiler", Label = "Boiler", IfcClass = "IfcBoiler", Kind = "source", Symbol = "boiler", Size = new(0.45, 0.35, 0.75), Elevation = 1.0,
            Duty = 24, DutyUnit = "kW", EndpointFor = "gas", Consumption = 2.6, Flue = "C", Predefined = "WATER",
            Ports = [P("flow", "heating", Flow.Out, -0.1, 0, 0, Down, pair: "return"), P("return", "heating", Flow.In, 0.1, 0, 0, Down, pair: "flow"),
                     P("gas", "gas", Flow.In, 0, 0.05, 0, Down)] },
        new() { Id = "radiator", Label = "Radiator", IfcClass = "IfcSpaceHeater", Kind = "endpoint", Symbol = "radiator", Size = new(1.0, 0.1, 0.6), Elevation = 0.15,
            Duty = 1.2, DutyUnit = "kW", Predefined = "RADIATOR", Ports = Pair("heating", "in", "out", 0.45, 0, Down) },
        new() { Id = "pump", Label = "Circulating pump", IfcClass = "IfcPump", Kind = "inline", Symbol = "pump", Size = new(0.2, 0.15, 0.15), Consumption = 0,
            Ports = Inline("heating", 0.1) },
        // water, drainage
        new() { Id = "waterMeter", Label = "Water meter", IfcClass = "IfcFlowMeter", Kind = "source", Symbol = "meter", Size = new(0.2, 0.1, 0.1), Elevation = 0.3,
            Predefined = "WATERMETER", Ports = [P("out", "coldWater", Flow.Out, 0.1, 0, 0, Right)] },
        new() { Id = "waterHeater", Label = "Water heater", IfcClass = "IfcTank", Kind = "source", Symbol = "waterHeater", Size = new(0.5, 0.5, 1.2),
            Duty = 2, DutyUnit = "kW", Predefined = "STORAGE",
            Ports = [P("cold", "coldWater", Flow.In, -0.1, 0, 0, Down), P("hot", "hotWater", Flow.Out, 0.1, 0, 0, Down)] },
        new() { Id = "basin", Label = "Wash basin", IfcClass = "IfcSanitaryTerminal", Kind = "endpoint", Symbol = "basin", Size = new(0.6, 0.45, 0.2), Elevation = 0.65,
            Consumption = 0.25, Predefined = "WASHHANDBASIN",
            Ports = [P("cold", "coldWater", Flow.In, -0.1, 0.2, 0, Down), P("hot", "hotWater", Flow.In, 0.1, 0.2, 0, Down), P("waste", "drainage", Flow.Out, 0, 0.15, -0.1, Down, 0.04)] },
        new() { Id = "stack", Label = "Soil stack", IfcClass = "IfcPipeFitting", Kind = "source", Symbol = "stack", Size = new(0.11, 0.11, 0.11),
            Ports = [P("in", "drainage", Flow.In, 0, 0, 0, Left, 0.11)] },
        // gas, fuel oil
        new() { Id = "gasMeter", Label = "Gas meter", IfcClass = "IfcFlowMeter", Kind = "source", Symbol = "gasMeter", Size = new(0.35, 0.25, 0.4), Elevation = 1.0,
            Predefined = "GASMETER", Ports = [P("out", "gas", Flow.Out, 0.1, 0, 0, Down)] },
        new() { Id = "gasCock", Label = "Gas cock", IfcClass = "IfcValve", Kind = "inline", Symbol = "gasCock", Size = new(0.08, 0.05, 0.05), Predefined = "ISOLATING",
            Ports = Inline("gas", 0.04) },
        new() { Id = "cooker", Label = "Gas cooker", IfcClass = "IfcBurner", Kind = "endpoint", Symbol = "cooker", Size = new(0.6, 0.6, 0.85), Consumption = 0.9, Flue = "A",
            Ports = [P("gas", "gas", Flow.In, 0, 0.3, 0.1, Back)] },
        new() { Id = "oilBoiler", Label = "Oil boiler", IfcClass = "IfcBoiler", Kind = "source", Symbol = "boiler", Size = new(0.5, 0.6, 0.85), Elevation = 0.85,
            Duty = 24, DutyUnit = "kW", EndpointFor = "fuelOil", Consumption = 2.5, Flue = "B", Predefined = "WATER",
            Ports = [P("flow", "heating", Flow.Out, -0.1, 0, 0, Down, pair: "return"), P("return", "heating", Flow.In, 0.1, 0, 0, Down, pair: "flow"),
                     P("oil", "fuelOil", Flow.In, 0, 0.05, 0, Down, 0.01)] },
        new() { Id = "oilTank", Label = "Oil tank", IfcClass = "IfcTank", Kind = "source", Symbol = "oilTank", Size = new(1.2, 0.7, 1.5), Predefined = "STORAGE",
            Ports = [P("out", "fuelOil", Flow.Out, 0.6, 0, 0.1, Right)] },
        // air
        new() { Id = "fan", Label = "Air handling unit", IfcClass = "IfcFan", Kind = "source", Symbol = "fan", Size = new(0.8, 0.6, 0.5), Elevation = 2.4,
            Consumption = 800,
            Ports = [P("supply", "supplyAir", Flow.Out, 0.4, 0, 0.25, Right, 0.2), P("extract", "extractAir", Flow.In, -0.4, 0, 0.25, Left, 0.2)] },
        new() { Id = "diffuser", Label = "Diffuser", IfcClass = "IfcAirTerminal", Kind = "endpoint", Symbol = "diffuser", Size = new(0.6, 0.6, 0.1), Elevation = 2.6,
            Consumption = 150, Ports = [P("duct", "*", Flow.In, 0, 0, 0.1, Up, 0.16)] },
        // electrical
        new() { Id = "panel", Label = "Distribution board", IfcClass = "IfcElectricDistributionBoard", Kind = "source", Symbol = "panel", Size = new(0.4, 0.12, 0.5), Elevation = 1.4,
            Ports = [P("out", "electrical", Flow.Out, 0, 0, 0.5, Up, 0.02)] },
        new() { Id = "outlet", Label = "Socket outlet", IfcClass = "IfcOutlet", Kind = "endpoint", Symbol = "outlet", Size = new(0.08, 0.04, 0.08), Elevation = 0.3,
            Ports = [P("in", "electrical", Flow.In, 0, 0, 0.04, Up, 0.02)] },
        new() { Id = "light", Label = "Light", IfcClass = "IfcLightFixture", Kind = "endpoint", Symbol = "light", Size = new(0.3, 0.3, 0.1), Elevation = 2.6,
            Consumption = 0.02, Ports = [P("in", "electrical", Flow.In, 0, 0, 0.1, Up, 0.02)] },
        new() { Id = "switch", Label = "Switch", IfcClass = "IfcSwitchingDevice", Kind = "endpoint", Symbol = "switch", Size = new(0.08, 0.04, 0.08), Elevation = 1.1,
            Ports = [P("in", "electrical", Flow.In, 0, 0, 0.04, Up, 0.02)] },
        // fire
        new() { Id = "firePanel", Label = "Fire alarm panel", IfcClass = "IfcController", Kind = "source", Symbol = "firePanel", Size = new(0.4, 0.12, 0.4), Elevation = 1.4,
            Ports = [P("out", "fireAlarm", Flow.Out, -0.1, 0, 0.4, Up, 0.015, "return"), P("return", "fireAlarm", Flow.In, 0.1, 0, 0.4, Up, 0.015)] },
        new() { Id = "smokeDetector", Label = "Smoke detector", IfcClass = "IfcSensor", Kind = "endpoint", Symbol = "smokeDetector", Size = new(0.1, 0.1, 0.05), Elevation = 2.6,
            Coverage = 7.5, Chain = "fireAlarm", Predefined = "SMOKESENSOR", Ports = Inline("fireAlarm", 0.05, 0.015) },
        new() { Id = "heatDetector", Label = "Heat detector", IfcClass = "IfcSensor", Kind = "endpoint", Symbol = "heatDetector", Size = new(0.1, 0.1, 0.05), Elevation = 2.6,
            Coverage = 5.3, Chain = "fireAlarm", Predefined = "HEATSENSOR", Ports = Inline("fireAlarm", 0.05, 0.015) },
        new() { Id = "callPoint", Label = "Manual call point", IfcClass = "IfcAlarm", Kind = "endpoint", Symbol = "callPoint", Size = new(0.09, 0.06, 0.09), Elevation = 1.4,
            Chain = "fireAlarm", Predefined = "MANUALPULLBOX", Ports = Inline("fireAlarm", 0.045, 0.015) },
        new() { Id = "sounder", Label = "Sounder", IfcClass = "IfcAlarm", Kind = "endpoint", Symbol = "sounder", Size = new(0.1, 0.1, 0.1), Elevation = 2.4,
            Chain = "fireAlarm", Predefined = "SIREN", Ports = Inline("fireAlarm", 0.05, 0.015) },
        new() { Id = "firePump", Label = "Fire pump", IfcClass = "IfcPump", Kind = "source", Symbol = "firePump", Size = new(0.8, 0.5, 0.6),
            Ports = [P("out", "fireWater", Flow.Out, 0.4, 0, 0.3, Right, 0.08)] },
        new() { Id = "hydrant", Label = "Hose reel", IfcClass = "IfcFireSuppressionTerminal", Kind = "endpoint", Symbol = "hydrant", Size = new(0.7, 0.25, 0.7), Elevation = 0.9,
            HoseLength = 30, JetLength = 5, Consumption = 1.8, Predefined = "FIREHYDRANT", Ports = [P("in", "fireWater", Flow.In, 0, 0, 0, Down, 0.05)] },
        new() { Id = "sprinkler", Label = "Sprinkler", IfcClass = "IfcFireSuppressionTerminal", Kind = "endpoint", Symbol = "sprinkler", Size = new(0.06, 0.06, 0.06), Elevation = 2.7,
            Coverage = 2.1, Predefined = "SPRINKLER", Ports = [P("in", "fireWater", Flow.In, 0, 0, 0.06, Up, 0.025)] },
        // anywhere
        new() { Id = "valve", Label = "Valve", IfcClass = "IfcValve", Kind = "inline", Symbol = "valve", Size = new(0.1, 0.06, 0.06), Predefined = "ISOLATING",
            Ports = Inline("*", 0.05) },
        new() { Id = "coupling", Label = "Coupling", IfcClass = "IfcPipeFitting", Kind = "inline", Symbol = "coupling", Size = new(0.04, 0.03, 0.03), Predefined = "JUNCTION",
            Ports = Inline("*", 0.02) },
        new() { Id = "rise", Label = "Riser", IfcClass = "IfcPipeFitting", Kind = "rise", Symbol = "rise", Size = new(0.1, 0.1, 0.1), Predefined = "TRANSITION",
            Ports = [P("bottom", "*", Flow.Both, 0, 0, 0, Down), P("top", "*", Flow.Both, 0, 0, 0, Up)] },
    ];

    /// <summary>
    /// Scans All in order and returns the first role whose id matches, so a second entry reusing an
    /// id would never be returned. A null id returns null without scanning, and an id that matches
    /// nothing also gives null, leaving the caller to decide. Matching is exact and case-sensitive:
    /// "boiler" finds the boiler, "Boiler" finds nothing.
    /// </summary>
    public static Role? Get(string? id) => id is null ? null : All.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// The throwing form of Get for commands: a null id asks which role is meant, and an id that
    /// matches nothing is quoted back in the message, so the user sees what they typed.
    /// </summary>
    public static Role Require(string? id) => Get(id) ?? throw new Zensaren.Platform.CommandException(
        id is null ? "Which role?" : $"There is no role „{id}”.");

    /// <summary>Whether a port carries the service.</summary>
    public static bool Takes(RolePort port, string service) => port.Takes(service);
}
