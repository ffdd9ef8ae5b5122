using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Zensaren.Package;

/// <summary>
/// Base copies of project parts, kept on disk under their sha256 and shared within the
/// process. Copies live in Folder, or in a directory under the temp path when none is set,
/// each named for its sha and the process that made it; a sweep removes those of processes
/// that are no longer running.
/// </summary>
public static class PackageBases
{
  /// <summary>
  /// One lock guards Known and Holds together, so Release can clear a copy from both without a Hash
  /// or Hold call interleaving.
  /// </summary>
  private static readonly object Sync = new();
  /// <summary>
  /// Keyed by full path; a cached sha holds only while both size and write time still match the
  /// file.
  /// </summary>
  private static readonly Dictionary<string, (long Length, DateTime Modified, string Sha, string? Copy)> Known = new(StringComparer.Ordinal);

  /// <summary>The holds on each sha-named copy, in this process.</summary>
  private static readonly Dictionary<string, int> Holds = new(StringComparer.Ordinal);

  /// <summary>Whether a sweep has run.</summary>
  private static bool _swept;

  /// <summary>The directory copies are made in; null to keep the temp-directory default.</summary>
  public static string? Folder { get; set; }
  /// <summary>
  /// Folder is read on every use, so changing it later moves every find, sweep and delete to the
  /// new directory.
  /// </summary>
  private static string Dir => Folder ?? Path.Combine(Path.GetTempPath(), "zensaren-bases");
  /// <summary>With no journals given, a copy of a finished process is kept while it was written more recently than this.</summary>
  public static readonly TimeSpan Unclaimed = TimeSpan.FromDays(3);

  /// <summary>The most a single copy may be of, in bytes.</summary>
  public static long MaxCopy { get; set; } = 4L << 30;

  public sealed record Base(string Sha, string Copy);

  /// <summary>The SHA256 of a file, remembered against its size and time; null when the file does not exist.</summary>
  public static string? Hash(string path)
  {
    // Normalising first means two spellings of the same path share one cache entry.
    var full = Path.GetFullPath(path);
    var info = new FileInfo(full);
    if (!info.Exists)
      return null;
    // The lock is not held while hashing, so two callers may hash the same file at once; both
    // store the same sha, and the later write wins.
    lock (Sync)
      if (Known.TryGetValue(full, out var known) && known.Length == info.Length && known.Modified == info.LastWriteTimeUtc)
        return known.Sha;
    var hash = HashFile(full);
    // When the contents hash the same as before, only size and time are refreshed and any copy
    // already recorded for the path is kept.
    lock (Sync)
      Known[full] = Known.TryGetValue(full, out var was) && was.Sha == hash
        ? was with { Length = info.Length, Modified = info.LastWriteTimeUtc }
        : (info.Length, info.LastWriteTimeUtc, hash, null);
    return hash;
  }

  /// <summary>
  /// The copy this process made for a sha, or failing that the most recently written one
  /// of any process; null when there is none or the sha is not a sha256.
  /// </summary>
  public static string? Find(string sha)
  {
    // Rejecting anything but 64 hex characters keeps the sha from adding separators or wildcards
    // to the path and pattern built below.
    if (sha.Length != 64
      || !sha.All(Uri.IsHexDigit)
      || !Directory.Exists(Dir))
      return null;
    // Names run sha.pid.zensaren, e.g. "ab…ef.4120.zensaren"; this process's own copy is preferred over
    // those of other processes.
    var mine = Path.Combine(Dir, $"{sha}.{Environment.ProcessId}.zensaren");
    return File.Exists(mine)
      ? mine
      : Directory.GetFiles(Dir, sha + ".*.zensaren").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
  }

  /// <summary>Counts one more hold on a copy.</summary>
  public static void Hold(string copy)
  {
    lock (Sync)
      Holds[copy] = Holds.GetValueOrDefault(copy) + 1;
  }

  /// <summary>
  /// Gives back a hold, and deletes the copy when it was the last. A copy that is
  /// already gone is left at that.
  /// </summary>
  public static void Release(string copy)
  {
    lock (Sync)
    {
      // A copy never held reads as 0 here, so releasing it still deletes it.
      var held = Holds.GetValueOrDefault(copy) - 1;
      if (held > 0)
      {
        Holds[copy] = held;
        return;
      }
      Holds.Remove(copy);
      // Paths pointing at this copy forget it, so none of them is handed a deleted file.
      foreach (var path in Known.Where(kv => kv.Value.Copy == copy).Select(kv => kv.Key).ToList())
        Known[path] = Known[path] with { Copy = null };
      // A failed delete leaves the file for a later sweep; the hold is already gone either way.
      try
      {
        if (File.Exists(copy))
          File.Delete(copy);
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
  }

  /// <summary>
  /// Removes copies made by processes this machine can no longer see running: each is
  /// kept only while one of the given journals still lists its sha, or, with no journals
  /// given, while it was written within <see cref="Unclaimed"/>.
  /// </summary>
  public static void Sweep(IReadOnlySet<string>? journals)
  {
    lock (Sync)
    {
      // Set before the sweep runs, so it counts even when the sweep stops early on an I/O error.
      _swept = true;
      SweepLocked(journals);
    }
  }

  /// <summary>The sweep itself — run under Sync.</summary>
  private static void SweepLocked(IReadOnlySet<string>? journals)
  {
    if (!Directory.Exists(Dir))
      return;
    try
    {
      foreach (var entry in Directory.GetFiles(Dir))
      {
        var name = Path.GetFileName(entry).Split('.');
        // Only sha.pid.ext names are considered; this process's files and those of live processes
        // are never touched.
        if (name.Length != 3 || !int.TryParse(name[1], out var pid) || pid == Environment.ProcessId || Alive(pid))
          continue;
        // A finished process's file that is not .zensaren is always deleted; a .zensaren copy is deleted
        // unless a journal lists its sha, or, with journals null, unless it was written within
        // Unclaimed.
        if (name[2] != "zensaren" || !(journals?.Contains(name[0]) ?? DateTime.UtcNow - File.GetLastWriteTimeUtc(entry) < Unclaimed))
          File.Delete(entry);
      }
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
  }

  /// <summary>
  /// A pid that cannot be looked up, or a platform that cannot answer, counts as not running, so
  /// that process's copies can be swept.
  /// </summary>
  private static bool Alive(int pid)
  {
    try
    {
      using var process = Process.GetProcessById(pid);
      return !process.HasExited;
    }
    catch (Exception e) when (e is ArgumentException or InvalidOperationException or PlatformNotSupportedException)
    {
      return false;
    }
  }

  /// <summary>Marks a copy as just used, so an unclaimed one is left the longest while.</summary>
  private static void Touch(string file)
  {
    try
    {
      File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
  }

  private static string HashFile(string path)
  {
    using var stream = File.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(stream));
  }
}
