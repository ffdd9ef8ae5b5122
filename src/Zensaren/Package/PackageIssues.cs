using System.IO;
using System.IO.Compression;

namespace Zensaren.Package;

/// <summary>
/// The issued files a project keeps, each under its sha256 in issues/blobs/.
///
/// Opening reads only the file's list of entries; a stored file's bytes are read when
/// asked for. Files added since are held here until the project is saved.
/// </summary>
public sealed partial class PackageIssues
{
  public const string Prefix = "issues/blobs/";
  public const string IndexPath = "issues/index.json";

  /// <summary>The file these views are of — opened afresh whenever a stored file is read.</summary>
  private readonly Func<Stream>? _source;
  /// <summary>The shas kept in the source, with their sizes — a listing of the file's names.</summary>
  private readonly Dictionary<string, long> _inSource;
  /// <summary>Added files, held until the project is saved.</summary>
  private readonly Dictionary<string, byte[]> _pending;

  /// <summary>
  /// _source is null whenever nothing is stored in the source; Get then fails for any sha not
  /// pending.
  /// </summary>
  private PackageIssues(Func<Stream>? source, Dictionary<string, long> inSource, Dictionary<string, byte[]> pending)
  {
    _source = source;
    _inSource = inSource;
    _pending = pending;
  }

  /// <summary>Set when the file exists but could not be read as a package; what it holds is then nothing.</summary>
  public string? Unreadable { get; private init; }

  public static PackageIssues Empty()
    => new(null, new(), new());

  /// <summary>Opens the issues held by a .zensaren file — reading only the file's list of entries.</summary>
  public static PackageIssues Of(string path)
  {
    if (!File.Exists(path))
      return Empty();
    return Read(() => File.OpenRead(path));
  }

  public static PackageIssues Of(byte[] bytes)
    => Read(() => new MemoryStream(bytes, writable: false));

  private static PackageIssues Read(Func<Stream> open)
  {
    try
    {
      using var stream = open();
      using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
      var inSource = new Dictionary<string, long>();
      foreach (var entry in zip.Entries)
        if (entry.FullName.StartsWith(Prefix, StringComparison.Ordinal) && entry.FullName.Length > Prefix.Length)
          inSource[entry.FullName[Prefix.Length..]] = entry.Length;
      // The opener is kept only when the source holds blobs, so reads never reopen a file with
      // none.
      return new(inSource.Count > 0 ? open : null, inSource, new());
    }
    catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
    {
      // The opener is kept, but with an empty listing Get can never reach it.
      return new(open, new(), new()) { Unreadable = e.Message };
    }
  }

  /// <summary>Stores a file's bytes and returns its sha256 — the caller names the file after it.</summary>
  public string Put(byte[] bytes)
  {
    var sha = ZensarenPackage.Hash(bytes);
    // Bytes already in the source are not held again; TryAdd keeps the first bytes of a repeated
    // sha.
    if (!_inSource.ContainsKey(sha))
      _pending.TryAdd(sha, bytes);
    return sha;
  }

  public bool Has(string sha)
    => _pending.ContainsKey(sha) || _inSource.ContainsKey(sha);

  /// <summary>How many bytes the file would occupy — known from the listing, whatever has been read.</summary>
  public long? SizeOf(string sha)
    => _pending.TryGetValue(sha, out var bytes)
      ? bytes.Length
      : _inSource.TryGetValue(sha, out var size) ? size : null;

  /// <summary>The bytes of a stored file; reads them from the source file when it is not one held here.</summary>
  /// <exception cref="InvalidDataException">The file holds no such issue, or is not what was kept.</exception>
  public byte[] Get(string sha)
  {
    if (_pending.TryGetValue(sha, out var bytes))
      return bytes;
    // A sha is read from the source only when the listing named it.
    if (!_inSource.ContainsKey(sha) || _source is null)
      throw new InvalidDataException("The project file no longer holds this issued file (its stored files were deleted, or it was issued before they were kept).");
    using var stream = _source();
    using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
    var data = ZensarenPackage.Bytes(zip, Prefix + sha);
    // Rehashing catches an entry whose bytes no longer match its name.
    if (ZensarenPackage.Hash(data) != sha)
      throw new InvalidDataException($"The project is damaged: the issued file {sha[..12]}… is not what was kept.");
    return data;
  }

  /// <summary>The issue files after a save: the given shas, now read from the saved file, with the sizes known here.</summary>
  public PackageIssues From(string path, IReadOnlyCollection<string> written)
    => After(() => File.OpenRead(path), Sizes(written));

  public PackageIssues From(byte[] bytes, IReadOnlyCollection<string> written)
    => After(() => new MemoryStream(bytes, writable: false), Sizes(written));

  /// <summary>As <see cref="From(string, IReadOnlyCollection&lt;string&gt;)"/>, but with the sizes of the written files given.</summary>
  public PackageIssues From(string path, IReadOnlyDictionary<string, long> written)
    => After(() => File.OpenRead(path), written);

  public PackageIssues From(byte[] bytes, IReadOnlyDictionary<string, long> written)
    => After(() => new MemoryStream(bytes, writable: false), written);

  private Dictionary<string, long> Sizes(IReadOnlyCollection<string> written)
  {
    var sizes = new Dictionary<string, long>();
    foreach (var sha in written)
      if (SizeOf(sha) is { } size)
        sizes[sha] = size;
    return sizes;
  }

  /// <summary>The issue files held by the given source, plus the added files it did not take.</summary>
  private PackageIssues After(Func<Stream> source, IReadOnlyDictionary<string, long> written)
  {
    var held = new Dictionary<string, long>(written);
    // Pending files the save took are dropped; those it did not take stay pending for the next
    // save.
    var pending = _pending
      .Where(kv => !held.ContainsKey(kv.Key))
      .ToDictionary(kv => kv.Key, kv => kv.Value);
    return new(held.Count > 0 ? source : null, held, pending);
  }
}
