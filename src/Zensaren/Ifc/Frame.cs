using Zensaren.Geometry;

namespace Zensaren.Ifc;

/// <summary>The frame of an IFC placement: its origin and axes in model coordinates. Local takes a model point into
/// the frame, Turn a direction.</summary>
public readonly record struct Frame(Vec3 Origin, Vec3 X, Vec3 Y, Vec3 Z)
{
    /// <summary>The frame of a placement raised by z, its axes the model's.</summary>
    public static Frame AtZ(double z) => new(new Vec3(0, 0, z), new Vec3(1, 0, 0), new Vec3(0, 1, 0), Vec3.UnitZ);

    public Vec3 Local(Vec3 p) => Turn(p - Origin);

    public Vec3 Turn(Vec3 d) => new(Vec3.Dot(d, X), Vec3.Dot(d, Y), Vec3.Dot(d, Z));
}
