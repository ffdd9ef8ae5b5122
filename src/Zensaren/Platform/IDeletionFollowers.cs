namespace Zensaren.Platform;

/// <summary>A module that follows deletions: the elements hosted by one being deleted, which stay themselves.
/// It names the module to the engine's deletion; what it follows is its own.</summary>
public interface IDeletionFollowers
{
}
