namespace Zensaren.Analysis.Solver;

/// <summary>A direction nothing holds: its node and degree, the bars there, and what moves with it.</summary>
public sealed class Mechanism(int node, int dof, List<int> elements)
{
    public int Node { get; } = node;
    public int Dof { get; } = dof;
    public List<int> Elements { get; } = elements;
    public List<int> Moving { get; init; } = [];
    public List<int> MovingElements { get; init; } = [];
    public List<int> Shells { get; init; } = [];
    public List<int> MovingShells { get; init; } = [];
}
