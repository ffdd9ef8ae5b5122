namespace Zensaren.Geometry;

/// <summary>A point or a direction in the plan, in metres.</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
    public static Vec2 operator *(double k, Vec2 a) => new(a.X * k, a.Y * k);
    public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>The direction turned a quarter to the left.</summary>
    public Vec2 Perp => new(-Y, X);

    /// <summary>The same direction at unit length; the zero vector stays zero.</summary>
    public Vec2 Normalized() => Length is var l && l > 1e-300 ? new(X / l, Y / l) : default;

    /// <summary>The plan point at a height.</summary>
    public Vec3 At(double z) => new(X, Y, z);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y})");

    public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;

    /// <summary>The z of the cross product: positive when b turns left of a.</summary>
    public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
}
