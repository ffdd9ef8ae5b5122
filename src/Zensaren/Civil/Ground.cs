using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The survey surface, for height anywhere — the one the road and its
/// earthworks read. The first terrain that covers the point wins. Found by
/// walking the model (§9).</summary>
internal sealed class Ground : IGround
{
    public double? ElevationAt(IModelView model, double x, double y)
    {
        // Scan order decides the result: where terrains overlap, the first in the model's listing
        // supplies the height, so reordering terrains changes it.
        foreach (Entity t in model.OfClass("IfcGeographicElement"))
            if (t.PredefinedType == "TERRAIN" && Terrains.Of(t).ElevationAt(x, y) is double z) return z;
        return null; // no terrain / off the surface — the caller reports
    }
}
