using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>Runs are laid square to the building: a rigid pipe or duct turns a diagonal leg into two legs
/// along x and y with a bend between; a flexible one (multilayer, PE, flexible duct, cable) goes as drawn
/// and bends wider.</summary>
public sealed class RunLaying : ILayingRule
{
    private static bool Flexible(string material) => material is "pex-al-pex" or "pe" or "flex-duct" or "cable" or "fire-cable";

    private static bool Diagonal(Vec2 a, Vec2 b) => Math.Abs(b.X - a.X) > 1e-6 && Math.Abs(b.Y - a.Y) > 1e-6;

    public double? BendRadius(string service, string material) => Flexible(material) ? 5 : null;

    public List<Vec2> Lay(string service, string material, IReadOnlyList<Vec2> pts)
    {
        if (Flexible(material) || pts.Count == 0) return [.. pts];
        var laid = new List<Vec2> { pts[0] };
        for (int i = 1; i < pts.Count; i++)
        {
            if (Diagonal(pts[i - 1], pts[i])) laid.Add(new Vec2(pts[i].X, pts[i - 1].Y));
            laid.Add(pts[i]);
        }
        return laid;
    }

    public bool Breaks(string service, string material, List<Vec2> pts) =>
        !Flexible(material) && pts.Count == 2 && Diagonal(pts[0], pts[1]);
}
