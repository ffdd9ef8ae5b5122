namespace Zensaren.Platform;

/// <summary>A view's insets: views drawn in a corner of another view. Views.Register registers it with the views; the tree names nothing that it adds to
/// the engine, so it registers nothing of its own.</summary>
public static class Insets
{
    public static void Register(IModuleRegistry r) { }
}
