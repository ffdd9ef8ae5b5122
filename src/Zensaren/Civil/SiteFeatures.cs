using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// <summary>Site features: named linework on the site (ZensarenSiteFeature) — a line, a parcel, an
/// area or a point — its points with heights.</summary>
public static class SiteFeatures
{
    public const string Class = "ZensarenSiteFeature";
    public static readonly string[] Kinds = ["line", "parcel", "area", "point"];

    public static string? Kind(Entity e) => e.Str("kind");

    public static IEnumerable<Vec3> Points(Entity e) => PointLists.Xyz(e.Attrs["points"], true);
}
