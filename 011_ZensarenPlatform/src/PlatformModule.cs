namespace Zensaren.Platform;

/// <summary>The platform's own module: what the engine offers beside the disciplines (views, sheets,
/// standards, documents, linked files), registered at the start like any other module.</summary>
public sealed class PlatformModule : IZensarenModule, IViewAnnotations
{
    public string Id => "platform";
    public string Name => "Platform";

    public void Register(IModuleRegistry r)
    {
        r.Service<IViewAnnotations>(this);
        StandardsLibrary.Register(r);
        ParamFormulas.Register(r);
    }

    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var m in SitePlans.Marks(c)) yield return m;
    }
}
