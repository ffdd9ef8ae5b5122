/*
 * Loads paired web origins once, at construction, from a JSON file in the user folder, and keeps
 * them in a list in memory. The constructor skips any entry whose origin is not already canonical
 * per WebOrigins.Normalize, is not pairable, or repeats an earlier entry. A read error of the
 * caught kinds is logged, and the entries loaded before it are kept. List, Find, Set and Revoke
 * share one lock, and Set and Revoke rewrite the whole file while still holding it. With a null
 * user folder nothing is read or written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Host;

/// <summary>A web site paired with this desktop, and whether it may edit.</summary>
public sealed record ConnectedSite(string Origin, bool Edit, DateTimeOffset AddedAt)
{
    /// <summary>
    /// The round-trip "o" format is what the constructor's DateTimeOffset.TryParse reads back.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["origin"] = Origin,
        ["edit"] = Edit,
        ["addedAt"] = AddedAt.ToString("o"),
    };
}

/// <summary>The paired sites, kept in the user folder.</summary>
public sealed class ConnectedSites
{
    public const string FileName = "connected-sites.json";

    readonly string? _file;
    readonly object _lock = new();
    readonly List<ConnectedSite> _sites = [];

    public ConnectedSites(string? userDir)
    {
        _file = userDir is null ? null : Path.Combine(userDir, FileName);
        if (_file is null || !File.Exists(_file)) return;
        try
        {
            // A missing or non-array "sites" leaves the list empty, and OfType skips entries that
            // are not objects.
            if (JsonNode.Parse(File.ReadAllText(_file))?["sites"] is not JsonArray sites) return;
            foreach (JsonObject site in sites.OfType<JsonObject>())
            {
                string? origin = WebOrigins.Normalize((string?)site["origin"]);
                if (origin is null || !WebOrigins.Pairable(origin) || _sites.Any(x => x.Origin == origin)) continue;
                // Only a JSON boolean true grants edit; a missing or non-boolean value reads as
                // false.
                bool edit = site["edit"] is JsonValue value && value.TryGetValue(out bool flag) && flag;
                // A missing or unparsable date becomes the Unix epoch.
                DateTimeOffset addedAt = DateTimeOffset.TryParse((string?)site["addedAt"], out DateTimeOffset parsed) ? parsed : DateTimeOffset.UnixEpoch;
                _sites.Add(new ConnectedSite(origin, edit, addedAt));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Console.Error.WriteLine("[engine] connected-sites.json could not be read: " + exception.Message);
        }
    }

    public IReadOnlyList<ConnectedSite> List()
    {
        // Returns a copy, so callers can enumerate it without holding the lock.
        lock (_lock) return [.. _sites];
    }

    public ConnectedSite? Find(string origin)
    {
        // Ordinal exact match, so callers must pass the canonical spelling.
        lock (_lock) return _sites.FirstOrDefault(s => s.Origin == origin);
    }

    public ConnectedSite Set(string origin, bool edit)
    {
        lock (_lock)
        {
            int index = _sites.FindIndex(s => s.Origin == origin);
            // Re-pairing keeps the first AddedAt; only a new origin is stamped with UtcNow.
            var site = new ConnectedSite(origin, edit, index >= 0 ? _sites[index].AddedAt : DateTimeOffset.UtcNow);
            if (index >= 0) _sites[index] = site;
            else _sites.Add(site);
            Save();
            return site;
        }
    }

    public bool Revoke(string origin)
    {
        lock (_lock)
        {
            // When nothing is removed, the file is not rewritten.
            if (_sites.RemoveAll(s => s.Origin == origin) == 0) return false;
            Save();
            return true;
        }
    }

    void Save()
    {
        // With no user folder, changes live only in memory.
        if (_file is null) return;
        var document = new JsonObject
        {
            ["version"] = 1,
            ["sites"] = new JsonArray(_sites.Select(s => (JsonNode)s.ToJson()).ToArray()),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        AtomicFile.WriteText(_file, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
