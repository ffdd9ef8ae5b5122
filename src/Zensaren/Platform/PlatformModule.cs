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
        Views.Register(r);
        DrawingKeys.Register(r);
        PointCloudLinks.Register(r);
        Documents.Documents.Register(r);
        Cde.CdeCommands.Register(r);
        StandardsLibrary.Register(r);
        ParamFormulas.Register(r);
    }

    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var m in Views.Marks(c)) yield return m;
        foreach (var m in SitePlans.Marks(c)) yield return m;
        foreach (var m in DrawingKeys.Marks(c)) yield return m;
    }
}
