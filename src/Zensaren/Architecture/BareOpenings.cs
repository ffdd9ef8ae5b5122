/*
 * Builds the lining for an opening that has no fill: three boxes, two jambs and the head, each
 * spanning the wall frame's full depth, merged into one part keyed by the opening's id.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Openings with no door or window in them: a lining (its thickness under <c>lining</c>) dresses
/// the jambs and the head.</summary>
public static class BareOpenings
{
    public static GeometryPart? Lining(IModelView m, Openings.Placed p, Openings.WallFrame frame, double along)
    {
        if (p.Fill is not null || p.Opening.NumOrNull("lining") is not { } th || th <= 0) return null;
        double a0 = along - p.Width / 2, a1 = along + p.Width / 2, z0 = p.Sill, z1 = p.Sill + p.Height;
        // Worked example with width 0.9 at along 2 and lining 0.05: the jambs span 1.55–1.60 and
        // 2.40–2.45, and the head spans 1.55–2.45 over the top 0.05 of the height.
        var boxes = new[] { (a0, a0 + th, z0, z1), (a1 - th, a1, z0, z1), (a0, a1, z1 - th, z1) }
            .Select(b => Prism.ExtrudeFootprint(
                [ToPlan(frame, b.Item1, frame.YMin), ToPlan(frame, b.Item2, frame.YMin), ToPlan(frame, b.Item2, frame.YMax), ToPlan(frame, b.Item1, frame.YMax)],
                frame.Z + b.Item3, b.Item4 - b.Item3, "lining")).OfType<Solid>().ToList();
        return boxes.Count == 0 ? null : new GeometryPart("Lining", "#d8c7a4", Openings.Combine(boxes, "lining"), null, "lining:" + p.Opening.Id);
    }

    private static Vec2 ToPlan(Openings.WallFrame f, double along, double y) => f.Start + f.Dir * along + f.Left * y;
}
