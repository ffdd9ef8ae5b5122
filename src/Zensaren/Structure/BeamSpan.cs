using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>What a beam spans in plan: its curve, straight or an arc, from its start to its end.</summary>
public sealed record BeamSpan(PathCurve Curve)
{
    public Vec2 Start => Curve.A;
    public Vec2 End => Curve.B;

    /// <summary>A span shorter than a millimetre holds no beam.</summary>
    public bool Empty => Curve.Length < 0.001;
}
