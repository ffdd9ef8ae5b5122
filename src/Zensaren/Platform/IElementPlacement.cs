using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A module's way of moving and copying its elements: the engine's <c>move</c> hands each
/// element to the placement that handles it.</summary>
public interface IElementPlacement
{
    bool Handles(Entity e);

    /// <summary>Carries the element through the placement; <paramref name="moving"/> holds the ids of
    /// everything this move carries.</summary>
    void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving);

    /// <summary>A copy of the element carried through the placement; its id.</summary>
    string Copy(ICommandContext ctx, Entity e, Placement2D t);
}
