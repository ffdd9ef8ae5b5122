using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>Where a view looks from: its origin, its right and up on the sheet, and the direction it
/// looks along.</summary>
public sealed record ViewFrame(Vec3 Origin, Vec3 Right, Vec3 Up, Vec3 Dir)
{
    /// <summary>The plan frame: x right, y up, looking down.</summary>
    public static readonly ViewFrame Plan = new(Vec3.Zero, new(1, 0, 0), new(0, 1, 0), new(0, 0, -1));

    public Vec2 Map(Vec3 p) => new(Vec3.Dot(p - Origin, Right), Vec3.Dot(p - Origin, Up));

    /// <summary>How far the point lies ahead of the view's plane.</summary>
    public double Depth(Vec3 p) => Vec3.Dot(p - Origin, Dir);
}
