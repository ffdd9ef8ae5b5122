using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>One family of parallel lines of a hatch pattern, as a .pat file gives it: the angle in
/// degrees, a point one line passes through, the shift along and the offset between lines, and
/// the dashes (positive drawn, negative gaps; none for continuous lines).</summary>
public sealed record HatchLineFamily(double AngleDeg, Vec2 Origin, double DeltaX, double DeltaY, IReadOnlyList<double> Dashes)
{
    public bool Equals(HatchLineFamily? o) =>
        o is not null && AngleDeg == o.AngleDeg && Origin == o.Origin && DeltaX == o.DeltaX && DeltaY == o.DeltaY && Dashes.SequenceEqual(o.Dashes);

    public override int GetHashCode() => HashCode.Combine(AngleDeg, Origin, DeltaX, DeltaY, Dashes.Count);
}
