using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>How runs of a service and material are laid: their bend radius, the route a drawn line
/// becomes, and whether a straight leg between two ends must turn a corner.</summary>
public interface ILayingRule
{
    double? BendRadius(string service, string material);
    List<Vec2> Lay(string service, string material, IReadOnlyList<Vec2> pts);
    bool Breaks(string service, string material, List<Vec2> pts);
}
