using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A body an imported element is made of, read as a prism: its outline and holes where it starts, the
/// sweep that carries them to its other end, and what it was read from (an extrusion, a brep, ...).</summary>
public sealed record ShapePrism(IReadOnlyList<Vec3> Outer, IReadOnlyList<IReadOnlyList<Vec3>> Holes, Vec3 Sweep, string Source)
{
    /// <summary>How far it runs: the sweep's length.</summary>
    public double Height => Sweep.Length;

    public double BaseZ => Math.Min(Outer.Min(p => p.Z), Outer.Min(p => p.Z + Sweep.Z));

    public double TopZ => Math.Max(Outer.Max(p => p.Z), Outer.Max(p => p.Z + Sweep.Z));

    /// <summary>Swept straight up (or down), within a thousandth.</summary>
    public bool Vertical => Math.Abs(Sweep.Z) >= 0.999 * Height && Height > 0;

    /// <summary>Swept level, within a thousandth.</summary>
    public bool Horizontal => Math.Abs(Sweep.Z) <= 0.001 * Height && Height > 0;
}
