using System.Text.Json;
using Zensaren.Model;
using Zensaren.Package;

namespace Zensaren.Platform.Cde;

/// <summary>The bytes of the session's issued files: those the project file it came from keeps, and those
/// issued since, held until the project is saved (Zensaren.Package's issue store).</summary>
public sealed class IssueStore
{
    public PackageIssues Files { get; set; } = PackageIssues.Empty();

    /// <summary>What a save writes: the files the issues still claim as stored, and the register's index.</summary>
    public IssueFiles ToSave(IModelView m) =>
        new(Files, CdeIssues.StoredHashes(m), JsonSerializer.SerializeToUtf8Bytes(CdeIssues.Index(m)));

    /// <summary>After a save to path: the files it wrote are read from there from now on.</summary>
    public void Saved(string path, PackageWriteReport report) => Files = Files.From(path, report.Issues);

    /// <summary>After an open: the files the opened project keeps, and nothing issued before.</summary>
    public void Opened(string path) => Files = PackageIssues.Of(path);
}
