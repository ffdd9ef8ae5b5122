namespace Zensaren.Platform;

/// <summary>Views of one element, made from the element. Views.Register registers it with the views; the tree names nothing that it adds to
/// the engine, so it registers nothing of its own.</summary>
public static class ElementViews
{
    public static void Register(IModuleRegistry r) { }
}
