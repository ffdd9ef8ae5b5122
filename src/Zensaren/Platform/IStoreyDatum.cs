using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The attributes of an element that hold a level relative to its storey, and so follow the storey's datum.</summary>
public interface IStoreyDatum
{
    IEnumerable<string> DatumsOf(Entity e);
}
