using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The order in which elements cut each other where they meet.</summary>
public interface ICutters
{
    CutLevel? Level(Entity e);
}
