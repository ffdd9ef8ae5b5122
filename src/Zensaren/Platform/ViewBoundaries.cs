namespace Zensaren.Platform;

/// <summary>The boundaries a view is drawn within. Views.Register registers it with the views; the tree names nothing that it adds to
/// the engine, so it registers nothing of its own.</summary>
public static class ViewBoundaries
{
    public static void Register(IModuleRegistry r) { }
}
