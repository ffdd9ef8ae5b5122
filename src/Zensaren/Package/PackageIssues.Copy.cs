namespace Zensaren.Package;

public sealed partial class PackageIssues
{
    /// <summary>The shas of the files the source keeps and those added since.</summary>
    public IReadOnlyCollection<string> Stored => [.. _inSource.Keys.Union(_pending.Keys)];

    /// <summary>Writes each of the written files through entry; a file no longer held is left out with a warning.</summary>
    public IEnumerable<(string Sha, long Size)> CopyTo(IReadOnlyCollection<string> written, Action<string, Stream> entry, PackageWriteReport report)
    {
        var copied = new List<(string, long)>();
        foreach (var sha in written)
        {
            byte[] bytes;
            try { bytes = Get(sha); }
            catch (InvalidDataException e) { report.Warnings.Add($"The issued file {sha[..Math.Min(12, sha.Length)]}… was not kept: {e.Message}"); continue; }
            using (var s = new MemoryStream(bytes, writable: false)) entry(sha, s);
            copied.Add((sha, bytes.Length));
        }
        return copied;
    }
}
