using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>A corridor's chain, or a site feature's 2D path, for the cross-
/// section sheet — the layers' engines reached as data, not imported (§2).</summary>
internal sealed class CivilSectionPaths : ISectionPaths
{
    public FollowedPath? PathOf(IModelView m, Entity e)
    {
        if (Corridors.Is(e))
            return new FollowedPath(Corridors.ChainOf(e).Path, CorridorSpec.Of(e).StationStart);
        // Only line, parcel and area features get a section path, starting at station zero; any
        // other kind, or a non-feature, yields null.
        if (e.Class == "ZensarenSiteFeature" && SiteFeatures.Kind(e) is "line" or "parcel" or "area")
            return new FollowedPath([.. SiteFeatures.Points(e).Select(p => p.Xy)], 0);
        return null;
    }
}

/// <summary>Each corridor station's point, tangent and row, and a site feature's
/// vertices as a chain — by the engines that already exist, never
/// reimplemented (§2).</summary>
internal sealed class CivilArrayPaths : IArrayPaths
{
    public ArrayPath? PathOf(IModelView m, Entity e)
    {
        if (Corridors.Is(e))
        {
            Chain ch = Corridors.ChainOf(e);
            // A chain shorter than 1e-9 has no usable length, so no array path is produced.
            if (ch.Length < 1e-9) return null;
            List<Vec2> axis = ch.Axis(0.001);
            // Distance s is measured from the chain start, so s = 0 maps to ch.Start and s =
            // ch.Length to its end.
            return new ArrayPath(ch.Length,
                s => (ch.PointAt(ch.Start + s), ch.DirectionAt(ch.Start + s)), axis,
                (axis[0] - axis[^1]).Length < 1e-6);
        }
        if (e.Class == "ZensarenSiteFeature" && SiteFeatures.Kind(e) is "line" or "parcel" or "area")
        {
            var pts = SiteFeatures.Points(e).Select(p => p.Xy).ToList();
            // A feature with fewer than two points cannot form a segment and yields null.
            if (pts.Count >= 2) return ArrayPath.Polyline(pts);
        }
        return null;
    }
}

/// <summary>A terrain's storey datum.</summary>
internal sealed class TerrainDatum : IStoreyDatum
{
    public IEnumerable<string> DatumsOf(Entity e) =>
        Terrains.IsTerrain(e) ? ["datum"] : System.Array.Empty<string>();
}
