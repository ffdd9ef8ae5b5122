using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A view's filter of one element, where a module offers one: whether the view leaves it out,
/// and the colour it draws in; null where the filter does not touch it.</summary>
public interface IViewElementFilter
{
    (bool Hide, string? Color)? For(IModelView m, Entity view, Entity e);
}
