using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>A joint of the analytical model: where bars and panels meet, and what holds it (six
/// directions, translations first), if anything.</summary>
public sealed class ANode(string id, Vec3 at)
{
    public string Id { get; } = id;
    public Vec3 At { get; } = at;
    public bool[]? Restraints { get; set; }
}
