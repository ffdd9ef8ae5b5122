using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>A bar of the analytical model: one piece of a member between two joints, its ends on
/// rigid arms where the member's axis does not reach the joint.</summary>
public sealed class AFrame
{
    public required string Id { get; init; }
    public required ANode I { get; init; }
    public required ANode J { get; init; }
    public Vec3 OffI { get; init; }
    public Vec3 OffJ { get; init; }
    /// <summary>The section's turn about the bar's axis, degrees.</summary>
    public double RotationDeg { get; init; }
    /// <summary>How far the member's axis lies under the level its joints stand at, beyond its arms:
    /// none for Structure's beams, whose arms already hang them half their depth under their top.</summary>
    public double OffsetZ { get; init; }
    /// <summary>The piece's place along its member, from 0.</summary>
    public int Piece { get; init; }
    public bool Eccentric => OffI.Length > 1e-9 || OffJ.Length > 1e-9;
    public required FrameSource Source { get; init; }
}
