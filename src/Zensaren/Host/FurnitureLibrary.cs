namespace Zensaren.Host;

/// <summary>The user's own furniture, in the user folder's furniture.</summary>
public sealed class FurnitureLibrary(string dir)
{
    public string Dir { get; } = dir;
}
