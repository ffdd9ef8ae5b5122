using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Pinned elements (<c>pinned</c>: true) stay where they are: a command that would move
/// one refuses.</summary>
public static class Pins
{
    public static void Refuse(IEnumerable<Entity> elements)
    {
        if (elements.FirstOrDefault(e => e.Bool("pinned")) is { } pinned)
            throw new CommandException($"{pinned.Name} is pinned: unpin it first.");
    }
}
