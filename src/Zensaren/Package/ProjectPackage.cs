using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Package;

/// <summary>A session saved as a project file: its model grouped by module, class and storey, with
/// the versions, issued files and other tools' entries of the file it replaces.</summary>
public static class ProjectPackage
{
    public static PackageWriteReport Write(Session session, string path, PackageVersions? versions, IssueFiles? issues, PackageForeign? foreign)
    {
        var model = session.Model;
        var modules = session.Product.Modules.Select(m => new PackageModule(m, session.Registry.ModuleNames.GetValueOrDefault(m, m))).ToList();
        var build = ZensarenPackage.Build(model, cls => session.Registry.ModuleOf(cls),
            id => Spatial.StoreyOf(model, id) is { } s && s.Id != id ? s.Id : null!,
            "Zensaren " + Session.AppVersion, session.Product.Id, modules);
        var report = ZensarenPackage.Write(path, build, versions, issues, foreign);
        session.Path = Path.GetFullPath(path);
        return report;
    }
}
