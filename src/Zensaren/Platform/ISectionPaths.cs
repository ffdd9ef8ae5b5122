using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The plan path along which an element is cut in sections, with its first station.</summary>
public interface ISectionPaths
{
    FollowedPath? PathOf(IModelView m, Entity e);
}
