namespace Zensaren.Package;

/// <summary>The issued files a save writes: which to keep, the index that lists them, the store that
/// holds their bytes, and the ones written.</summary>
public sealed class IssueFiles(PackageIssues store, IReadOnlyCollection<string> keep, byte[]? index)
{
    public PackageIssues Store { get; } = store;
    public IReadOnlyCollection<string>? Keep { get; } = keep;
    public byte[]? Index { get; } = index;
    public IReadOnlyCollection<string> Written => Keep ?? [];

    /// <summary>What the project file at path keeps: its issued files and their index, carried to the next save.</summary>
    public static IssueFiles Of(string path)
    {
        var store = PackageIssues.Of(path);
        byte[]? index = null;
        if (File.Exists(path))
            try
            {
                using var zip = new System.IO.Compression.ZipArchive(File.OpenRead(path), System.IO.Compression.ZipArchiveMode.Read);
                if (zip.GetEntry(PackageIssues.IndexPath) is not null) index = ZensarenPackage.Bytes(zip, PackageIssues.IndexPath);
            }
            catch (InvalidDataException) { }
        return new IssueFiles(store, store.Stored, index);
    }
}
