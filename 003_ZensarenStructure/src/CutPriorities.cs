using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Structure's stand-in for Architecture's cut priorities (issue 14 owns them): until those are on
/// main, no element cuts a structural body, and its parts stay as they were made.</summary>
internal static class CutPriorities
{
    public static List<GeometryPart> Apply(Entity e, IModelView m, IServices? services, List<GeometryPart> parts, List<string> problems) => parts;
}
