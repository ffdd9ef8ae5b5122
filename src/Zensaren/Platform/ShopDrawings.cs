namespace Zensaren.Platform;

/// <summary>Shop drawings: an element's own views on a sheet of its own. Views.Register registers it with the views; the tree names nothing that it adds to
/// the engine, so it registers nothing of its own.</summary>
public static class ShopDrawings
{
    public static void Register(IModuleRegistry r) { }
}
