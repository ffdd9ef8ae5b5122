using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// <summary>The ground under the site elements: the first terrain that covers a point, else 0.</summary>
internal static class SiteGround
{
    public static double At(IModelView m, Vec2 p) => new Ground().ElevationAt(m, p.X, p.Y) ?? 0;

    /// <summary>A straight piece of a path as a solid: between two cross-sections (offset across,
    /// height) standing at its ends, the heights at each end given by the ground there.</summary>
    public static Solid? Sweep(Vec2 a, Vec2 b, IReadOnlyList<(double Across, double Z)> section, double za, double zb, string name)
    {
        Vec2 d = b - a;
        if (d.Length < 1e-9 || section.Count < 3) return null;
        Vec2 left = d.Normalized().Perp;
        var ring = section.ToList();
        int n = ring.Count;
        var v = new List<Vec3>();
        foreach (var (s, z) in ring) v.Add(new Vec3(a.X + left.X * s, a.Y + left.Y * s, za + z));
        foreach (var (s, z) in ring) v.Add(new Vec3(b.X + left.X * s, b.Y + left.Y * s, zb + z));
        var tris = new List<(int, int, int)>();
        for (int i = 1; i + 1 < n; i++) { tris.Add((0, i + 1, i)); tris.Add((n, n + i, n + i + 1)); }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            tris.Add((i, j, n + j));
            tris.Add((i, n + j, n + i));
        }
        // Faces look out of the body: where the signed volume says they look in, each turns round.
        double vol = tris.Sum(t => Vec3.Dot(v[t.Item1], Vec3.Cross(v[t.Item2], v[t.Item3])));
        if (vol < 0) tris = [.. tris.Select(t => (t.Item1, t.Item3, t.Item2))];
        return SolidFromMesh.Build(v, tris, name);
    }
}
