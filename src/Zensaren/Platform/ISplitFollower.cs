using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>What follows an element when it is split into pieces: what was hosted by it goes to the piece it falls in.</summary>
public interface ISplitFollower
{
    void Parts(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces);
}
