using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>What the solver takes: the nodes with what holds them, the bars and the shells between
/// them, and the loads of every case.</summary>
public sealed class FrameProblem
{
    public List<Vec3> Nodes { get; } = [];
    public List<string> NodeIds { get; } = [];
    /// <summary>Per node the six directions held (translations then rotations), or null when free.</summary>
    public IList<bool[]?> Held { get; } = new List<bool[]?>();
    public List<FrameElement> Elements { get; } = [];
    public List<ShellElement> Shells { get; } = [];
    public List<CaseLoads> Cases { get; } = [];

    public int AddNode(Vec3 at, string id, bool[]? held)
    {
        Nodes.Add(at);
        NodeIds.Add(id);
        Held.Add(held);
        return Nodes.Count - 1;
    }
}
