using System.Text;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Apache.Arrow;
using Zensaren.Model;

namespace Zensaren.Package;

/// <summary>
/// The project format (spec §10.1): a zip with the model as Arrow IPC
/// (a file per class and storey, the relations one) plus the M6 document
/// (the facet, its preferences, the scripts, the graphs) — the project
/// is both at last. The manifest carries the format and its version.
///
/// A project saved by M6 is a different format and this refuses it:
/// projects are not migrated between milestones (someone who opens a
/// file nobody would recover must know it — spec D-5.1).
/// </summary>
public static class ZensarenPackage
{
    public const string Format = "zensaren-project";
    public const int Version = 3;
    public const string Suffix = ".zensaren";
    private const string ManifestPath = "manifest.json";
    private const string DocumentPath = "project/document.json";
    private const string RelationsPath = "model/relations.arrow";
    internal const string VersionsPath = "versions/index.json";
    internal const string BlobsPrefix = "versions/blobs/";

    /// Save the project to `path` (spec §10.1). The versions are copied as
    /// the backup layout writes them: `index.json`, then one blob per SHA-256.
    public static PackageWriteReport Write(string path, IModelView model, Func<string, string> moduleOf,
        Func<string, string> storeyOf, string app, string product, IReadOnlyList<PackageModule> modules,
        JsonObject? document = null, PackageVersions? versions = null)
        => Replace(path, file => Write(file, model, moduleOf, storeyOf, app, product, modules, document, versions));

    /// Write beside `path` then move over it, so an interrupted save
    /// leaves the previous file whole (spec §10.4).
    private static PackageWriteReport Replace(string path, Func<FileStream, PackageWriteReport> write)
    {
        // The temporary file sits beside the target so the move stays on one volume; a second save
        // to the same path at once would share this name.
        string saving = path + ".saving";
        try
        {
            PackageWriteReport report;
            using (FileStream file = new(saving, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                // `Write` reads a part's bytes after the zip has moved past
                // it; a seekable stream (spec §10.1) lets a full zip64 pass
                // forget a stale offset instead of writing corrupt central
                // directory records.
                report = write(file);
                file.Flush(true);
            }

            // A refusal only matters when there is a file to lose: a first save under a new name
            // still goes through, with the report's warnings saying what it lacks.
            if (report.Refuse is { } refuse && File.Exists(path))
                throw new InvalidDataException(refuse);
            // The move comes after Flush(true), so the replacement reaches the disk before it
            // takes the old file's name.
            File.Move(saving, path, overwrite: true);
            return report;
        }
        catch
        {
            // Cleanup failures are swallowed so the original exception, not the delete's, reaches
            // the caller.
            try { if (File.Exists(saving)) File.Delete(saving); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    public static PackageWriteReport Write(Stream output, IModelView model, Func<string, string> moduleOf,
        Func<string, string> storeyOf, string app, string product, IReadOnlyList<PackageModule> modules,
        JsonObject? document = null, PackageVersions? versions = null)
        => Write(output, Build(model, moduleOf, storeyOf, app, product, modules, document), versions);

    /// A scripts/ or graphs/ member with a name (a dotfile does not count: an
    /// editor or an operating system parks state among them), as a text entry — the
    /// rest of scripts/ and graphs/ is equally the modules' (spec §5.3).
    public static bool IsTextPath(string path)
    {
        int slash = path.IndexOf('/');
        // A path with no folder, or starting with a slash, is never a text path.
        if (slash <= 0 || !TextFolders.Contains(path[..slash], StringComparer.Ordinal)) return false;
        string name = path[(slash + 1)..];
        // The name is the rest after the first slash, 1 to 200 characters, with no further folder,
        // drive or NUL separator and not hidden: "scripts/a.py" passes, "scripts/x/a.py" and
        // "scripts/.state" do not.
        return name.Length is > 0 and <= 200 && name.IndexOfAny(['/', '\\', ':', '\0']) < 0
            && name != "." && name != ".." && !name.StartsWith('.');
    }

    /// <summary>The members of the folders the modules' texts live in
    /// (<see cref="ModuleText"/>, spec §5.3): each one a part the manifest
    /// attributes to its module, and an integrity check whatever it brings.</summary>
    public static readonly IReadOnlyList<string> TextFolders = ["scripts", "graphs"];

    /// What a save holds, before it is written: the parts and the manifest
    /// that names them, which is also what the edit check compares (spec §9).
    public static PackageBuild Build(IModelView model, Func<string, string> moduleOf,
        Func<string, string> storeyOf, string app, string product, IReadOnlyList<PackageModule> modules,
        JsonObject? document = null, IEnumerable<ModuleText>? texts = null)
    {
        List<(PackagePart Part, byte[] Bytes)> parts = new();
        void Add(string p, byte[] bytes, string? module = null)
            => parts.Add((new PackagePart(p, Hash(bytes), bytes.Length, module), bytes));

        // The document is always written, as {} when there is none, so every project has the part.
        Add(DocumentPath, JsonSerializer.SerializeToUtf8Bytes(document ?? new JsonObject(), PackageJson.Default.JsonObject));

        SortedDictionary<string, string> entityModules = new(StringComparer.Ordinal);
        // Entities are grouped per module, class and storey, and an entity with no storey goes in
        // "_"; the ordinal ordering keeps part order, and so the manifest, the same from save to
        // save.
        foreach (var group in model.Entities
                     .GroupBy(e => (Module: moduleOf(e.Class), e.Class, Storey: storeyOf(e.Id) ?? "_"))
                     .OrderBy(g => g.Key.Module, StringComparer.Ordinal).ThenBy(g => g.Key.Class, StringComparer.Ordinal)
                     .ThenBy(g => g.Key.Storey, StringComparer.Ordinal))
        {
            // A class maps to one module only; if moduleOf gave a class two modules, the last
            // group in order wins.
            entityModules[group.Key.Class] = group.Key.Module;
            // Safe replaces slashes, so a name cannot add folder levels; "a/b" and "a_b" then
            // share one path.
            Add($"model/{Safe(group.Key.Module)}/{Safe(group.Key.Class)}/{Safe(group.Key.Storey)}.arrow",
                ArrowTables.WriteEntities(group.ToList(), model.Order), group.Key.Module);
        }

        Add(RelationsPath, ArrowTables.WriteRelations(model.Relations.ToList(), model.Order));

        // A module's texts — its scripts and its graphs (spec §5.3): one part
        // each, attributed to the module, written where the facet runtime (or
        // the script facet) reads them back.
        HashSet<string> written = new(StringComparer.OrdinalIgnoreCase);
        // Ordering by path keeps text parts in the same order from save to save.
        foreach (ModuleText text in (texts ?? []).OrderBy(t => t.Path, StringComparer.Ordinal))
        {
            if (!IsTextPath(text.Path))
                throw new InvalidOperationException($"„{text.Module}” writes {text.Path}, outside the text folders.");
            if (!written.Add(text.Path)) throw new InvalidOperationException($"{text.Path} is written twice.");
            Add(text.Path, Encoding.UTF8.GetBytes(text.Text), text.Module);
        }

        return new PackageBuild(new PackageManifest(Format, Version, app, product, modules,
            [.. parts.Select(p => p.Part)], entityModules), parts);
    }

    /// Write `build`, then the versions the backup layout holds (`versions/
    /// index.json` and one blob per SHA-256). The manifest is copied with the
    /// versions, so the project's history stays attached to its file.
    public static PackageWriteReport Write(string path, PackageBuild build, PackageVersions? versions = null,
        IssueFiles? issues = null, PackageForeign? foreign = null)
        => Replace(path, file => Write(file, build, versions, issues, foreign));

    public static PackageWriteReport Write(Stream output, PackageBuild build, PackageVersions? versions = null,
        IssueFiles? issues = null, PackageForeign? foreign = null)
    {
        using ZipArchive zip = new(output, ZipArchiveMode.Create, leaveOpen: true);
        PackageWriteReport report = new();
        void Entry(string name, byte[] bytes)
        {
            using Stream entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            entry.Write(bytes);
        }
        void IssueEntry(string sha, Stream bytes)
        {
            using Stream entry = zip.CreateEntry("issues/blobs/" + sha, CompressionLevel.Fastest).Open();
            bytes.CopyTo(entry);
        }

        // Case-insensitive, so a foreign entry differing only in case from a Zensaren part is treated
        // as Zensaren's own.
        HashSet<string> mine = build.Parts.Select(p => p.Part.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A part some other machine's module wrote moves where the model puts
        // only its own (spec §5.3): a script the model knows is regenerated,
        // one it does not is a stale file giving false diagnostics to every
        // machine that opens it next.
        HashSet<string> loaded = build.Manifest.Modules.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        // mine.Add both filters and records: a parked path that Zensaren already writes, or that
        // repeats, is dropped, and later foreign entries with that path are no longer kept as
        // other tools' entries.
        List<ForeignPart> parked = (foreign?.ModuleParts ?? []).Where(p => p.Module is { } m
            && !loaded.Contains(m) && IsTextPath(p.Path) && mine.Add(p.Path)).ToList();
        // Parked parts go into the manifest with their module, so the next open attributes them
        // like parts this machine wrote.
        IReadOnlyList<(PackagePart Part, byte[] Bytes)> allParts = parked.Count == 0
            ? build.Parts
            : [.. build.Parts, .. parked.Select(p => (p.Part with { Module = p.Module! }, p.Bytes))];

        // Whatever other tools put in the file beside what Zensaren wrote —
        // unreadable ones cost it their comments, so refuse rather than
        // overwrite them unseen (spec §6.10.3).
        List<ForeignPart> others = foreign is not null
            ? foreign.Parts.Where(p => PackageForeign.Keeps(p.Path) && !mine.Contains(p.Path)).ToList() : [];
        // The manifest is rebuilt here rather than taken from the build, since parked and foreign
        // parts are only known at write time.
        PackageManifest manifest = build.Manifest with
        {
            Parts = [.. allParts.Select(p => p.Part)],
            Foreign = others.Count > 0 ? others.Select(p => p.Part).ToList() : null,
        };
        // The manifest is the first entry; every part it names is then written under exactly that
        // path.
        Entry(ManifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, PackageJson.Indented.PackageManifest));
        foreach ((PackagePart part, byte[] bytes) in allParts) Entry(part.Path, bytes);

        if (versions is not null)
        {
            if (versions.Unreadable is { } why)
            {
                // Carry the raw versions over as they were (spec §6.10.2).
                HashSet<string> live = build.Parts.Select(p => p.Part.Sha256).ToHashSet(StringComparer.Ordinal);
                if (versions.CopyRawTo(live, Entry) is { } whyNotCarried)
                {
                    // ??= keeps the first refusal; a later reason only adds a warning.
                    report.Refuse ??= "The project's versions could not be read (" + why + ") nor carried over ("
                        + whyNotCarried + "): saving over its file would lose them. Save it under another name.";
                    report.Warnings.Add("The project's versions could not be read ("
                        + why + ") nor carried over (" + whyNotCarried + "): this file was written without them.");
                }
                else report.Warnings.Add("The project's versions could not be read ("
                    + why + "): they were kept in the file as they were.");
            }
            else if (versions.Versions is { Count: > 0 })
            {
                Entry(VersionsPath, JsonSerializer.SerializeToUtf8Bytes(
                    new PackageVersionIndex(versions.Versions), PackageJson.Indented.PackageVersionIndex));
                HashSet<string> live = build.Parts.Select(p => p.Part.Sha256).ToHashSet(StringComparer.Ordinal);
                // Only hashes no current part shares need their own blob; a version whose parts
                // all match today's needs no blob at all.
                List<string> retained = versions.Hashes().Where(h => !live.Contains(h)).ToList();
                (IReadOnlyDictionary<string, byte[]> blobs, IReadOnlyDictionary<string, string> missing) = versions.TryBlobs(retained);
                foreach ((string sha, byte[] bytes) in blobs) Entry(BlobsPrefix + sha, bytes);
                if (missing.Count > 0)
                {
                    // A version is named when its own manifest or any of its revisions uses a
                    // missing blob, so one blob can name several versions.
                    IEnumerable<int> numbers = versions.Versions
                        .Where(v => v.Manifest.Parts.Any(p => missing.ContainsKey(p.Sha256)) || v.Revisions
                            .Any(r => r.Manifest.Parts.Any(p => missing.ContainsKey(p.Sha256))))
                        .Select(v => v.Number);
                    // Only the first missing reason is quoted, however many blobs failed.
                    report.Warnings.Add($"{missing.Count} part(s) of version {string.Join(", ", numbers)} could not be carried over ({missing.Values.First()}): those versions can no longer be restored.");
                }
            }
        }

        // With nothing to keep, neither the index nor any blob is written, even when an index is
        // present.
        if (issues is not null && issues.Keep is { Count: > 0 })
        {
            // Carrying what earlier saves kept forward: an open only reads
            // the indexed ones (spec §7.2) and the db ones need no copy.
            if (issues.Index is { } index) Entry("issues/index.json", index);
            foreach ((string sha, long size) in issues.Store.CopyTo(issues.Written, IssueEntry, report))
                report.Issues[sha] = size;
        }

        // Other tools' work leaves with the file (spec §6.10.3): each entry
        // put back where, and how fresh, the other tool left it.
        if (foreign?.Unreadable is { } reason)
        {
            report.Refuse ??= "Other tools' entries in the project's file could not be read ("
                + reason + "): saving over it would lose them. Save it under another name.";
            report.Warnings.Add("Other tools' entries in the project's file could not be read ("
                + reason + "): this file was written without them.");
        }
        foreach (ForeignPart part in others)
        {
            ZipArchiveEntry entry = zip.CreateEntry(part.Path, CompressionLevel.Optimal);
            // The entry keeps the other tool's own timestamp, not the time of this save.
            entry.LastWriteTime = part.Modified;
            using Stream stream = entry.Open();
            stream.Write(part.Bytes);
        }

        return report;
    }

    public static PackageContent Read(string path)
    {
        using FileStream file = File.OpenRead(path);
        return Read(file);
    }

    public static PackageContent Read(Stream input)
    {
        using ZipArchive zip = new(input, ZipArchiveMode.Read, leaveOpen: true);
        PackageManifest manifest = ReadManifest(zip);
        return Content(manifest, part => Bytes(zip, part.Path));
    }

    internal static byte[] Bytes(ZipArchive zip, string name)
    {
        ZipArchiveEntry entry = zip.GetEntry(name) ?? throw new InvalidDataException("The project has no " + name + ".");
        using Stream s = entry.Open();
        using MemoryStream buffer = new();
        s.CopyTo(buffer);
        return buffer.ToArray();
    }

    internal static PackageManifest ReadManifest(ZipArchive zip)
    {
        PackageManifest manifest = JsonSerializer.Deserialize(Bytes(zip, ManifestPath), PackageJson.Default.PackageManifest)
            ?? throw new InvalidDataException("The project's manifest is unreadable.");
        // The format is checked before the version, so a file of another kind is never described
        // as too old or too new.
        if (manifest.Format != Format) throw new InvalidDataException("Not a Zensaren project (" + manifest.Format + ").");
        if (manifest.Version > Version)
            throw new InvalidDataException($"The project was saved by a newer Zensaren (format {manifest.Version}); update Zensaren to open it.");
        // Older formats are refused, never migrated.
        if (manifest.Version < Version)
            throw new InvalidDataException($"Projects of format {manifest.Version} (the old Zensaren) open from milestone M6 on.");
        return manifest;
    }

    internal static PackageContent Content(PackageManifest manifest, Func<PackagePart, byte[]> bytesOf)
    {
        List<(Entity, int)> entities = new();
        List<(Relation, int)> relations = new();
        JsonObject document = new();
        foreach (PackagePart part in manifest.Parts)
        {
            byte[] bytes = bytesOf(part);
            // A part whose size or SHA-256 differs from the manifest stops the whole open; nothing
            // partly read is returned.
            if (bytes.Length != part.Size || Hash(bytes) != part.Sha256)
                throw new InvalidDataException("The project is damaged: " + part.Path + " is not what was saved.");
            // A document that parses to something other than an object becomes an empty one; JSON
            // that cannot be parsed still throws.
            if (part.Path == DocumentPath) document = JsonNode.Parse(bytes) as JsonObject ?? new JsonObject();
            else if (part.Path == RelationsPath) relations.AddRange(ArrowTables.ReadRelations(bytes));
            else if (part.Path.StartsWith("model/", StringComparison.Ordinal) && part.Path.EndsWith(".arrow", StringComparison.Ordinal))
                entities.AddRange(ArrowTables.ReadEntities(bytes));
        }

        // Rows from every file are sorted back into model order by the index stored with each row,
        // so how the files were split does not matter.
        return new PackageContent(
            entities.OrderBy(x => x.Item2).Select(x => x.Item1).ToList(),
            relations.OrderBy(x => x.Item2).Select(x => x.Item1).ToList(),
            manifest.Classes, document, manifest);
    }

    /// <summary>
    /// Lower-case hex is what parts, versions and blob names compare against with ordinal
    /// comparers.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    private static string Safe(string s) => s.Replace('/', '_').Replace('\\', '_');
}
