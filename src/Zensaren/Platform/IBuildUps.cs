using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A module's build-ups of its elements that keep no layers of their own, for the build-up tags.</summary>
public interface IBuildUps
{
    BuildUp? Of(IModelView m, Entity e);
}
