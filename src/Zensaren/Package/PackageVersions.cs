using System.IO.Compression;
using System.Text.Json;

namespace Zensaren.Package;

/// <summary>
/// The versions a project file holds (versions/index.json, and versions/blobs/&lt;sha&gt; for the
/// parts no current part shares), read from the file that is about to be saved over so the save
/// can carry them along. The file's bytes are read once; nothing stays open.
/// </summary>
public sealed class PackageVersions
{
    public static readonly PackageVersions None = new(null, null, null);

    private readonly byte[]? _file;

    /// <summary>The versions, or null where the file has none (or they could not be read).</summary>
    public IReadOnlyList<PackageVersion>? Versions { get; }

    /// <summary>Why the file's versions could not be read; then they are carried raw.</summary>
    public string? Unreadable { get; }

    private PackageVersions(byte[]? file, IReadOnlyList<PackageVersion>? versions, string? unreadable)
    {
        _file = file;
        Versions = versions;
        Unreadable = unreadable;
    }

    /// <summary>The versions of the project file at path; none where there is no such file or it is no project.</summary>
    public static PackageVersions Of(string path)
    {
        if (!File.Exists(path)) return None;
        byte[] file;
        try { file = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(null, null, e.Message); }
        try
        {
            using var zip = new ZipArchive(new MemoryStream(file), ZipArchiveMode.Read);
            ZensarenPackage.ReadManifest(zip);
            if (zip.GetEntry(ZensarenPackage.VersionsPath) is null) return None;
            var index = JsonSerializer.Deserialize(ZensarenPackage.Bytes(zip, ZensarenPackage.VersionsPath), PackageJson.Default.PackageVersionIndex)
                ?? throw new InvalidDataException("the index is empty");
            return new(file, index.Versions, null);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            return new(file, null, e.Message);
        }
        catch (InvalidDataException)
        {
            // A file that is no project at all has no versions to keep.
            return None;
        }
    }

    /// <summary>Every part's SHA-256 that a version or a revision names.</summary>
    public IEnumerable<string> Hashes() =>
        (Versions ?? []).SelectMany(v => v.Manifest.Parts.Concat(v.Revisions.SelectMany(r => r.Manifest.Parts)))
            .Select(p => p.Sha256).Distinct(StringComparer.Ordinal);

    /// <summary>The blobs of these hashes, from the file's versions or its current parts; the ones not
    /// found, with why.</summary>
    public (IReadOnlyDictionary<string, byte[]> Blobs, IReadOnlyDictionary<string, string> Missing) TryBlobs(IReadOnlyList<string> shas)
    {
        var blobs = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var missing = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_file is null) { foreach (var s in shas) missing[s] = "the file is gone"; return (blobs, missing); }
        using var zip = new ZipArchive(new MemoryStream(_file), ZipArchiveMode.Read);
        var current = ZensarenPackage.ReadManifest(zip).Parts.GroupBy(p => p.Sha256).ToDictionary(g => g.Key, g => g.First().Path, StringComparer.Ordinal);
        foreach (var sha in shas)
        {
            string? path = zip.GetEntry(ZensarenPackage.BlobsPrefix + sha) is not null ? ZensarenPackage.BlobsPrefix + sha : current.GetValueOrDefault(sha);
            if (path is null) { missing[sha] = "no blob holds it"; continue; }
            var bytes = ZensarenPackage.Bytes(zip, path);
            if (ZensarenPackage.Hash(bytes) == sha) blobs[sha] = bytes; else missing[sha] = "its blob is damaged";
        }
        return (blobs, missing);
    }

    /// <summary>Copies the file's versions/ entries as they are, leaving out blobs a current part
    /// already holds; null when copied, else why not.</summary>
    public string? CopyRawTo(IReadOnlySet<string> live, Action<string, byte[]> entry)
    {
        if (_file is null) return "the file could not be read";
        try
        {
            using var zip = new ZipArchive(new MemoryStream(_file), ZipArchiveMode.Read);
            foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("versions/", StringComparison.Ordinal) && !e.FullName.EndsWith('/')))
            {
                if (e.FullName.StartsWith(ZensarenPackage.BlobsPrefix, StringComparison.Ordinal) && live.Contains(e.FullName[ZensarenPackage.BlobsPrefix.Length..])) continue;
                entry(e.FullName, ZensarenPackage.Bytes(zip, e.FullName));
            }
            return null;
        }
        catch (Exception e) when (e is InvalidDataException or IOException) { return e.Message; }
    }
}
