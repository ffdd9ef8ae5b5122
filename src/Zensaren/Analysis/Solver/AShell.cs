namespace Zensaren.Analysis.Solver;

/// <summary>A panel of the analytical model: its corner joints in order, and what it stands for.</summary>
public sealed class AShell(IReadOnlyList<ANode> nodes, ShellSource source)
{
    public IReadOnlyList<ANode> Nodes { get; } = nodes;
    public ShellSource Source { get; } = source;
}
