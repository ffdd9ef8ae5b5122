using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Callouts: detail views called out of another view, which name the view they detail
/// (<c>callout</c>). Views.Register registers them with the views; the tree names nothing that they
/// add to the engine, so they register nothing of their own.</summary>
public static class Callouts
{
    public static void Register(IModuleRegistry r) { }

    /// <summary>Whether the view details a part of another view.</summary>
    public static bool IsDetail(Entity view) => view.Str("callout") is { Length: > 0 };
}
