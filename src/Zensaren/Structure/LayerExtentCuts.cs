using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Where a member's layers reach past its core (a finish on a column, a screed on a footing), the
/// layers are cut back to their extents. Structure's members made here carry no layers, so their parts
/// stay as they are.</summary>
internal static class LayerExtentCuts
{
    public static List<GeometryPart> Apply(Entity e, IModelView m, IServices? services, List<GeometryPart> parts, List<string> notes) => parts;
}
