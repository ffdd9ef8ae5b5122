using Zensaren.Model;

namespace Zensaren.Rebar;

/// <summary>Rebar's stand-in for a view's visibility and graphics (issue 11 owns them): until those are on main,
/// a view hides no element.</summary>
internal sealed class VisibilityGraphics
{
    public static VisibilityGraphics Of(IModelView m, Entity? view) => new();

    public bool Hides(Entity e) => false;
}
