namespace Zensaren.Platform;

/// <summary>A view's crop: the region of its drawing that is shown. Views.Register registers it with the views; the tree names nothing that it adds to
/// the engine, so it registers nothing of its own.</summary>
public static class ViewCrops
{
    public static void Register(IModuleRegistry r) { }
}
