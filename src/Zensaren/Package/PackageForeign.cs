using System.IO.Compression;
using System.Text.Json;

namespace Zensaren.Package;

/// <summary>
/// The foreign entries of a .zensaren file — anything the package does not keep itself —
/// remembered so a save can carry them along. Each entry read is copied into memory, so
/// the file itself is no longer opened or locked.
/// </summary>
public sealed class PackageForeign
{
  /// <summary>Top-level names of a .zensaren file that the package keeps itself.</summary>
  public static readonly IReadOnlyList<string> Owned =
  [
    "manifest.json", "project", "model", "versions", "issues", "journal", "derived", "analytics",
  ];

  /// <summary>
  /// Foreign entries outside the manifest, ordered by path.
  /// </summary>
  public IReadOnlyList<ForeignPart> Parts { get; }
  /// <summary>
  /// Text entries the manifest assigns to a module, ordered by path.
  /// </summary>
  public IReadOnlyList<ForeignPart> ModuleParts { get; }

  private PackageForeign(IReadOnlyList<ForeignPart> parts, IReadOnlyList<ForeignPart>? moduleParts = null)
  {
    Parts = parts;
    ModuleParts = moduleParts ?? [];
  }

  /// <summary>Set when a file exists but could not be read; the parts are then empty.</summary>
  public string? Unreadable { get; private init; }

  /// <summary>
  /// Shared instance for "nothing to carry"; it is also returned when a file is not a package, and
  /// then Unreadable stays unset.
  /// </summary>
  public static readonly PackageForeign None = new(Array.Empty<ForeignPart>());

  /// <summary>
  /// Remembers a .zensaren file's foreign entries, and the text entries its manifest gives
  /// to a module. A file that is not a package at all has nothing to preserve.
  /// </summary>
  public static PackageForeign Of(string path)
  {
    if (!File.Exists(path))
      return None;
    try
    {
      using var stream = File.OpenRead(path);
      return Of(stream);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return new(Array.Empty<ForeignPart>()) { Unreadable = e.Message };
    }
  }

  public static PackageForeign Of(byte[] bytes)
  {
    using var stream = new MemoryStream(bytes, writable: false);
    return Of(stream);
  }

  private static PackageForeign Of(Stream input)
  {
    ZipArchive zip;
    PackageManifest manifest;
    try
    {
      // leaveOpen keeps the caller's stream alive; the caller disposes it.
      zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
      manifest = ZensarenPackage.ReadManifest(zip);
    }
    catch (Exception e) when (e is InvalidDataException or JsonException)
    {
      // Failing to open the zip or parse its manifest means the file is not a package, not that it
      // is unreadable.
      return None;
    }
    using (zip)
    {
      try
      {
        // ToDictionary throws on a duplicate manifest path; that is not among the exceptions
        // caught below.
        var moduleOf = manifest.Parts
          .ToDictionary(p => p.Path, p => p.Module, StringComparer.Ordinal);
        var parts = new List<ForeignPart>();
        var moduleParts = new List<ForeignPart>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries)
        {
          // Directory entries are skipped, and a repeated entry name keeps only its first
          // occurrence.
          if (entry.FullName.EndsWith('/') || !seen.Add(entry.FullName))
            continue;
          var inManifest = moduleOf.TryGetValue(entry.FullName, out var module);
          // Manifest entries are taken only when they name a module and have a text path; other
          // entries only when Keeps allows them.
          if (inManifest
            ? module == null || !ZensarenPackage.IsTextPath(entry.FullName)
            : !Keeps(entry.FullName))
            continue;
          // Bytes are copied out now because the archive is disposed before this result is used.
          using var stream = entry.Open();
          using var copy = new MemoryStream();
          stream.CopyTo(copy);
          (inManifest ? moduleParts : parts).Add(new(entry.FullName, copy.ToArray(), entry.LastWriteTime, module));
        }
        return parts.Count == 0 && moduleParts.Count == 0
          ? None
          : new(parts.OrderBy(p => p.Path, StringComparer.Ordinal).ToList(),
            moduleParts.OrderBy(p => p.Path, StringComparer.Ordinal).ToList());
      }
      catch (Exception e) when (e is InvalidDataException or IOException or JsonException)
      {
        return new(Array.Empty<ForeignPart>()) { Unreadable = e.Message };
      }
    }
  }

  /// <summary>
  /// Whether a path outside the manifest is kept with the package: a plain relative path
  /// whose first segment is none of <see cref="Owned"/>.
  /// </summary>
  public static bool Keeps(string path)
  {
    // Backslashes and NULs are refused so each part is plainly a forward-slash relative path.
    if (path.Length == 0 || path.Contains('\\') || path.Contains('\0'))
      return false;
    var segments = path.Split('/');
    // Empty segments exclude leading, trailing and doubled slashes.
    if (segments.Any(s => s is "" or "." or ".."))
      return false;
    // Owned names are matched case-insensitively, so "Model/x" is kept out too.
    return !Owned.Contains(segments[0], StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>Manifest entries for the foreign parts.</summary>
  public IReadOnlyList<PackagePart> Manifest
    => Parts
      .Select(p => p.Part)
      .ToList();
}

/// <summary>
/// A foreign entry read from a package: its raw bytes, its modification time, and the
/// module it belongs to, if any.
/// </summary>
public sealed record ForeignPart(string Path, byte[] Bytes, DateTimeOffset Modified, string? Module = null)
{
  /// <summary>
  /// Sha and size of the bytes as currently held, for the manifest.
  /// </summary>
  public PackagePart Part
    => new(Path, ZensarenPackage.Hash(Bytes), Bytes.Length);
}
