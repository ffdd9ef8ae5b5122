namespace Zensaren.Analysis.Solver;

/// <summary>How a solve went: its size, its springs, and every case's results, or why it stopped
/// (too large, or a mechanism).</summary>
public sealed class FrameSolution
{
    public bool Ok { get; init; }
    public int Dofs { get; init; }
    public int Springs { get; set; }
    public long Profile { get; init; }
    public string? Refused { get; init; }
    public double SolveMs { get; set; }
    public Mechanism? Mechanism { get; set; }
    public List<CaseResult> Cases { get; set; } = [];
}
