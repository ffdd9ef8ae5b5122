using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>One case solved: the nodes' displacements (six a node), the supports' reactions, each
/// bar's and shell's result, and the balance of loads against reactions.</summary>
public sealed class CaseResult
{
    public required string Id { get; init; }
    public required double[] U { get; init; }
    public required Dictionary<int, double[]> Reactions { get; init; }
    public required ElementResult[] Elements { get; init; }
    public required ShellResult[] Shells { get; init; }
    public Vec3 SumLoads { get; init; }
    public Vec3 SumReactions { get; init; }
    public double Balance { get; init; }
}
