using Zensaren.Package;
using Zensaren.Platform;
using Zensaren.Platform.Cde;

namespace Zensaren.Host;

/// <summary>How the engine opens and saves project files, and the notes of the last open (a migrated
/// workspace says what it did).</summary>
public sealed class ProjectFiles
{
    private readonly Func<Session, string, Diff> _open;
    private readonly Func<Session, string, PackageVersions?, IssueFiles?, PackageForeign?, PackageWriteReport> _save;

    private ProjectFiles(Func<Session, string, Diff> open, Func<Session, string, PackageVersions?, IssueFiles?, PackageForeign?, PackageWriteReport> save)
    {
        _open = open;
        _save = save;
    }

    public static ProjectFiles Reporting(Func<Session, string, Diff> open,
        Func<Session, string, PackageVersions?, IssueFiles?, PackageForeign?, PackageWriteReport> save) => new(open, save);

    public List<string> LastNotes { get; set; } = [];

    public Diff Open(Session session, string path)
    {
        var diff = _open(session, path);
        session.Registry.Get<IssueStore>()?.Opened(path);
        return diff;
    }

    /// <summary>Saves to path, carrying along the versions and other tools' entries of the file it replaces, and
    /// the session's issued files (else the file's own).</summary>
    public PackageWriteReport Save(Session session, string path)
    {
        var store = session.Registry.Get<IssueStore>();
        var report = _save(session, path, PackageVersions.Of(path), store?.ToSave(session.Model) ?? IssueFiles.Of(path), PackageForeign.Of(path));
        store?.Saved(path, report);
        return report;
    }
}
