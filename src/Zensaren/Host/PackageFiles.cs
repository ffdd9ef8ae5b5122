using Zensaren.Package;
using Zensaren.Platform;
using Zensaren.Protocol;

namespace Zensaren.Host;

/// The package file handlers — the shell passes no loaders or savers,
/// only the package paths.
/// Kept outside the shell so it stays free of the format.
public static class PackageFiles
{
    /// The file handlers, aware of packages and legacy workspaces, and
    /// migrating quietly when asked to open a legacy one. The last
    /// migration's notes are kept, the path to surface them.
    public static ProjectFiles Create()
    {
        ProjectFiles files = null!;
        // The lambda reads files after assignment completes, so the null! placeholder is replaced
        // before any open can run.
        files = ProjectFiles.Reporting((session, path) =>
        {
            var diff = Open(session, path);
            // Copies notes after Open returns, since Open replaces LastNotes rather than mutating
            // it.
            files.LastNotes = LastNotes;
            return diff;
        }, (session, path, versions, issues, foreign) =>
            ProjectPackage.Write(session, path, versions, issues, foreign));
        return files;
    }

    /// The notes of the last migration, for the path to show them.
    public static List<string> LastNotes { get; private set; } = new();

    public static Diff Open(Session session, string path)
    {
        // Reset first so a non-legacy open, or a failing read, never leaves notes from an earlier
        // migration.
        LastNotes = new List<string>();
        if (LegacyPackage.Is(path))
        {
            var imported = LegacyImport.Run(session, LegacyPackage.Read(path));
            LastNotes = imported.Notes;
            return imported.Diff;
        }

        var content = ZensarenPackage.Read(path);
        return session.Load(content.Entities, content.Relations, path, content.Classes);
    }

    /// <summary>
    /// Without an existing session path there is no source file, so versions and foreign data fall
    /// back to None.
    /// </summary>
    public static void Save(Session session, string path, PackageVersions? versions = null) =>
        ProjectPackage.Write(session, path, versions ?? (session.Path is not null ? PackageVersions.Of(session.Path) : PackageVersions.None), null, session.Path is not null ? PackageForeign.Of(session.Path) : PackageForeign.None);
}
