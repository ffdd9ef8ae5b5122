using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>What a node is: its express class, its kind in a system (source, endpoint, inline, rise), its
/// plan symbol, its ports, its size and rise, and what it delivers (duty) and draws (consumption).</summary>
public sealed class Role
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string IfcClass { get; init; }
    public required string Kind { get; init; }
    public string Symbol { get; init; } = "";
    public IReadOnlyList<RolePort> Ports { get; init; } = [];
    public Vec3 Size { get; init; } = new(0.3, 0.3, 0.3);
    public double Elevation { get; init; }
    public double Duty { get; init; }
    public string? DutyUnit { get; init; }
    public double Consumption { get; init; }
    public double Coverage { get; init; }
    public double HoseLength { get; init; }
    public double JetLength { get; init; }
    /// <summary>The service the role is an end user of, beside the one it serves (a boiler burns gas).</summary>
    public string? EndpointFor { get; init; }
    public string? ObjectType { get; init; }
    public string? Predefined { get; init; }
    /// <summary>The flue class an appliance has by default; empty where it has none.</summary>
    public string Flue { get; init; } = "";
    /// <summary>The service in which nodes of this role are chained one after the other (a detector loop).</summary>
    public string? Chain { get; init; }
    /// <summary>A fitting sits on a run, and so does a device with a way in and a way out that are not one
    /// pair (a detector on its loop); a pair takes one paired run, so its node ends a run.</summary>
    public bool IsInline => Kind == "inline" || Kind == "endpoint" && Ports.Any(p => p.Flow == Flow.In && p.Pair is null) && Ports.Any(p => p.Flow == Flow.Out && p.Pair is null);
    public bool IsRise => Kind == "rise";

    /// <summary>The role's kind in a service: an appliance is an endpoint of the fuel it burns.</summary>
    public string KindIn(string service) => EndpointFor == service ? "endpoint" : Kind;
}
