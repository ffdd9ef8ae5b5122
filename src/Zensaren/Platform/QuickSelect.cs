namespace Zensaren.Platform;

/// <summary>Picking elements in a view by what they are. Views.Register registers it with the views; the tree names nothing that it adds to
/// the engine, so it registers nothing of its own.</summary>
public static class QuickSelect
{
    public static void Register(IModuleRegistry r) { }
}
