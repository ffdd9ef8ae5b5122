using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The path along which copies of an element may be arrayed.</summary>
public interface IArrayPaths
{
    ArrayPath? PathOf(IModelView m, Entity e);
}
