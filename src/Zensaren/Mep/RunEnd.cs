namespace Zensaren.Mep;

/// <summary>What a run's end meets: a node's port, or another run at a station along it.</summary>
public sealed record RunEnd(string? NodeId, string? Port, string? RunId, double Station);
