using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

/// <summary>A solved roof: its planes, the gables under them, the lines they meet on, the outline and
/// rules it was solved from, and a vault's arc.</summary>
public sealed record RoofShape(IReadOnlyList<RoofShape.Plane> Planes, IReadOnlyList<(string, Vec3[])> Gables,
    IReadOnlyList<RoofShape.Line> Lines, IReadOnlyList<Vec2> Outline, IReadOnlyList<EdgeRule> Rules, RoofShape.Vault? Arc)
{
    /// <summary>One roof plane: its corners and its pitch in degrees.</summary>
    public sealed record Plane(IReadOnlyList<Vec3> Points, double Pitch)
    {
        /// <summary>The plane's height over a plan point.</summary>
        public double ZAt(Vec2 p)
        {
            var n = VecMath.NewellNormal(Points);
            var o = Points[0];
            return Math.Abs(n.Z) < 1e-12 ? o.Z : o.Z - (n.X * (p.X - o.X) + n.Y * (p.Y - o.Y)) / n.Z;
        }
    }

    public sealed record Line(Vec3 A, Vec3 B, LineKind Kind)
    {
        public double Length => (B - A).Length;
    }

    /// <summary>A vault's arc: the height of its axis, a point of the axis in plan and the unit across
    /// the span; a point on the vault is set off square to it, away from the axis.</summary>
    public sealed record Vault(double Zc, Vec2 Centre, Vec2 Across)
    {
        public Vec3 Out(Vec3 p, double by)
        {
            var along = Across.Perp;
            var c = Centre + along * Vec2.Dot(p.Xy - Centre, along);
            var d = (p - new Vec3(c.X, c.Y, Zc)).Normalized();
            return p + d * by;
        }
    }
}
