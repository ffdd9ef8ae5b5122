using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>One load case as the solver takes it: loads on the bars' spans, forces and moments on
/// the nodes, pressures on the shells (kN, kN/m, kN/m²; global axes).</summary>
public sealed class CaseLoads(string id)
{
    public string Id { get; } = id;
    public List<(int Element, SpanLoad Load)> Span { get; } = [];
    public List<(int Node, Vec3 Force)> Nodal { get; } = [];
    public List<(int Node, Vec3 Moment)> Moments { get; } = [];
    public List<(int Shell, Vec3 Pressure)> Surface { get; } = [];

    /// <summary>The forces of the nodes and the spans together; the shells' pressures are the
    /// solver's to add, since only it knows their areas.</summary>
    public Vec3 Sum => Nodal.Aggregate(Vec3.Zero, (s, n) => s + n.Force) + Span.Aggregate(Vec3.Zero, (s, x) => s + x.Load.Total);

    public void AddNodal(int node, Vec3 force) => Nodal.Add((node, force));
}
