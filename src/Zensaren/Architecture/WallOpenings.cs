using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The openings cut in the walls, as the drafting that writes their heights on dimensions
/// reads them: each opening's box through its wall, from its sill to its head.</summary>
internal sealed class WallOpenings : IWallOpenings
{
    public IEnumerable<WallOpening> Openings(IModelView m) =>
        from wall in m.OfClass("IfcWall")
        from p in Zensaren.Architecture.Openings.PlacedOn(m, wall.Id)
        let f = Zensaren.Architecture.Openings.FrameOf(m, wall, p.Along)
        let a0 = p.Along - p.Width / 2
        let a1 = p.Along + p.Width / 2
        select new WallOpening(f.At(a0, f.Centre, p.Sill), f.At(a1, f.Centre, p.Sill),
            from along in new[] { a0, a1 } from y in new[] { f.YMin, f.YMax } from z in new[] { p.Sill, p.Sill + p.Height } select f.At(along, y, z),
            p.Height, p.Sill, Spatial.StoreyOf(m, wall.Id)?.Id, p.Fill?.Id);
}
