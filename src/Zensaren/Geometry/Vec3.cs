/*
 * An immutable 3D vector with component-wise arithmetic, dot and cross products, and scaling to
 * unit length; record-struct equality compares X, Y and Z exactly.
 */
namespace Zensaren.Geometry;

/// <summary>A point or a direction in the model, in metres, Z up.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static readonly Vec3 Zero = new(0, 0, 0);
    public static readonly Vec3 UnitZ = new(0, 0, 1);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vec3 operator *(double k, Vec3 a) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vec3 operator /(Vec3 a, double k) => new(a.X / k, a.Y / k, a.Z / k);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>The point seen from above.</summary>
    public Vec2 Xy => new(X, Y);

    /// <summary>
    /// Any length at or below 1e-300 counts as zero and yields default, which is (0, 0, 0), so a
    /// zero vector is never divided by its length.
    /// </summary>
    public Vec3 Normalized() => Length is var l && l > 1e-300 ? new(X / l, Y / l, Z / l) : default;

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");

    public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed: Cross((1,0,0), (0,1,0)) gives (0, 0, 1), and the result's length is the area
    /// of the parallelogram on a and b.
    /// </summary>
    public static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
