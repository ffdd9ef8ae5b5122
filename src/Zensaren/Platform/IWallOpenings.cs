using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A module's openings in walls, for the drafting that writes their heights on dimensions.</summary>
public interface IWallOpenings
{
    IEnumerable<WallOpening> Openings(IModelView m);
}
