using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// <summary>
/// The Issues Register: each ZensarenIssue records one act of distribution — the named files, under a revision and a
/// status. Register membership is a scan of the model.
///
/// Reads take an IModelView — the log and any unflushed batch both — so a command can read back what it
/// is about to write.
/// </summary>
public static class CdeIssues
{
    /// <summary>The entity class carrying an issue's attributes.</summary>
    public const string Class = "ZensarenIssue";

    /// <summary>
    /// One issue, read from the model as opened: the head wins, so a re-recorded issue reads as its latest
    /// facts — including a version number, when one was recorded.
    /// </summary>
    public static Issue Read(Entity e)
    {
        // Required text fields read as empty rather than null, so Issue holds non-null strings
        // even for an entity missing them; folder and note stay nullable.
        string GetOrEmpty(string key) => e.Str(key) ?? "";
        // Number is cast to int, so a stored 3.0 reads as 3 and a missing number reads as 0, which
        // sorts ahead of every recorded issue.
        int Num(string key) => (int)e.Num(key, 0);

        // Entries that IssuedFile.From cannot read are dropped by OfType, and a missing or
        // non-array files attribute reads as no files, so a damaged entry never fails the whole
        // read.
        List<IssuedFile> files = e.Attrs["files"] is JsonArray a ? a.Select(IssuedFile.From)
                                                                     .OfType<IssuedFile>()
                                                                     .ToList() : [];
        return new(e.Id,
                   Num("number"),
                   e.Name,
                   GetOrEmpty("at"),
                   GetOrEmpty("revision"),
                   GetOrEmpty("status"),
                   GetOrEmpty("container"),
                   e.Str("folder"),
                   e.Str("note"),
                   files,
                   e.NumOrNull("version") is { } v ? (int)v : null);
    }

    /// <summary>All issues in the model, oldest first by number.</summary>
    public static List<Issue> All(IModelView m) =>
        [ ..m.OfClass(Class).Select(Read).OrderBy(i => i.Number) ];

    /// <summary>The most recent issued copy of a sheet: (issue, file) of that sheet nearest the head by number.</summary>
    public static (Issue Issue, IssuedFile File)? LastOf(IModelView m, string sheetId) =>
        All(m).AsEnumerable()
              .Reverse()
              .SelectMany(i => i.Files.Where(f => f.SheetId == sheetId).Take(1).Select(f => (Issue: i, File: f)))
              .Cast<(Issue, IssuedFile)?>()
              .FirstOrDefault();

    /// <summary>The next register number — one greater than the highest in the model.</summary>
    public static int NextNumber(IModelView m) => All(m).Select(i => i.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>The most recently recorded revision code (issues are kept in number order).</summary>
    public static string? LastRevision(IModelView m) => All(m).LastOrDefault()?.Revision;

    /// <summary>
    /// Records an issue: a new ZensarenIssue at the next register number, and — because a sheet
    /// carries the revision and status it holds — each issued sheet's title block revised to match, as is each
    /// issued document's own revision and status.
    ///
    /// Issuing the same filename twice is two acts; corrections arrive as a new issue. Whether this issue must
    /// carry a new revision is the caller's question to settle.
    /// </summary>
    public static Entity Record(
        ICommandContext ctx,
        string name,
        string revision,
        string status,
        string container,
        string? folder,
        string? note,
        IReadOnlyList<IssuedFile> files,
        int? version)
    {
        // All three checks run before anything is added, so a rejected issue leaves the model
        // untouched.
        if (!CdeRevisions.IsRevision(revision))
            throw new CommandException("A revision is P01, P02… (preliminary) or C01, C02… (contractual).");

        if (!CdeRevisions.IsStatus(status))
            throw new CommandException("A status code is S0–S7, A1–A9, B1–B9 or CR.");

        if (!CdeRevisions.Containers.Contains(container))
            throw new CommandException($"The container is one of {string.Join(", ", CdeRevisions.Containers)}.");

        // The number comes from the model as read through the command, so a second Record in the
        // same batch sees the first and takes the next number.
        int number = NextNumber(ctx.Model);

        // The time is written as an invariant round-trip string, so it reads back identically
        // whatever the culture.
        JsonObject attrs = new()
        {
            ["number"] = number,
            ["at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["revision"] = revision,
            ["status"] = status,
            ["container"] = container,
            ["files"] = new JsonArray(files.Select(f => (JsonNode)f.ToJson()).ToArray()),
        };

        if (folder is not null) attrs["folder"] = folder;

        // An empty note is treated as no note and is left out, whereas an empty folder is still
        // stored.
        if (note is { Length: > 0 }) attrs["note"] = note;

        if (version is { } v) attrs["version"] = v;

        // An empty name falls back to the register number, so issue 7 with no name reads "Issue
        // 7".
        Entity issue = new(ctx.NewId(), Class, name is { Length: > 0 } ? name : $"Issue {number}", attrs, null);
        ctx.Add(issue);

        // Only file entries that name a sheet touch a title block; the same sheet listed twice is
        // revised once. Ids that no longer resolve, or resolve to another class, are passed over
        // without error, so an issue can name files whose sheet has gone.
        foreach (string sheetId in files.Where(f => f.SheetId is not null).Select(f => f.SheetId).Distinct())
        {
            Entity? sheet = ctx.Model.Get(sheetId!);

            if (sheet is not null && sheet.Class == "ZensarenSheet")
            {
                JsonObject updated = sheet.CloneAttrs();

                // A sheet with no title block yet gets one here, holding only revision and status;
                // any other title-block fields already present are kept.
                JsonObject tb = updated["titleBlock"] as JsonObject ?? [];
                tb["revision"] = revision;
                tb["status"] = status;
                updated["titleBlock"] = tb;

                ctx.Replace(sheet.With(null, updated));
            }
        }

        foreach (string docId in files.Where(f => f.DocumentId is not null).Select(f => f.DocumentId).Distinct())
        {
            // A document carries the revision and status it last stored — its own CDE state, like a sheet's title
            // block.
            Entity? doc = ctx.Model.Get(docId!);

            // As with sheets, a document id that resolves to nothing or to another class is
            // skipped.
            if (doc is not null && doc.Class == "ZensarenDocument")
            {
                JsonObject updated = doc.CloneAttrs();
                updated["revision"] = revision;
                updated["status"] = status;
                ctx.Replace(doc.With(null, updated));
            }
        }

        return issue;
    }

    /// <summary>The hashes every recorded issue claims for its stored files.</summary>
    public static HashSet<string> StoredHashes(IModelView m) =>
        [..All(m).SelectMany(i => i.Files)
                       .Where(f => f.Stored && f.Sha256.Length == 64)
                       .Select(f => f.Sha256)];

    /// <summary>
    /// The project's issue index, derived from the model alone. Each issue lists
    /// its number, name, time, revision, status, container and version, and each file its name, kind, hash, size
    /// and whether its bytes are stored under `issues/blobs/<sha256>`.
    /// </summary>
    public static JsonObject Index(IModelView m) => new()
    {
        ["format"] = "zensaren-issues/1",
        ["blobs"] = "issues/blobs/<sha256>",
        ["issues"] = new JsonArray(All(m).Select(i => (JsonNode)new JsonObject
        {
            // Version is null when none was recorded and is written as null here, not left out.
            ["number"] = i.Number,
            ["name"] = i.Name,
            ["at"] = i.At,
            ["revision"] = i.Revision,
            ["status"] = i.Status,
            ["container"] = i.Container,
            ["version"] = i.Version,
            ["files"] = new JsonArray(i.Files.Select(f => (JsonNode)new JsonObject
            {
                ["name"] = f.Name,
                ["kind"] = f.Kind,
                ["sha256"] = f.Sha256,
                ["size"] = f.Size,
                ["stored"] = f.Stored,
            }).ToArray()),
        }).ToArray()),
    };

    /// <summary>
    /// Drops the stored bytes of an issue's files of the given kinds (or every kind) to free local space: each
    /// matching file entry of the issue flips to `stored=false`.
    ///
    /// Returns how many entries were dropped. Only goes through `ctx.Replace`.
    /// </summary>
    public static int DropStored(ICommandContext ctx, string id, IReadOnlyCollection<string>? kinds)
    {
        // An id naming an entity of another class is reported as no such issue rather than edited.
        Entity issue = ctx.Model.Get(id) is { Class: Class } e
            ? e
            : throw new CommandException("There is no such issue.");

        IReadOnlyList<IssuedFile> files = Read(issue).Files;
        int dropped = 0;

        List<IssuedFile> updated = files.Select(f =>
        {
            // An entry already unstored, or of a kind not asked for, passes through unchanged and
            // is not counted; a null kinds list matches every kind, while an empty one matches
            // none.
            if (!f.Stored || (kinds is not null && !kinds.Contains(f.Kind))) return f;
            dropped++;
            return f with { Stored = false };
        }).ToList();

        // Nothing matched, so the issue is left as it was rather than replaced with an identical
        // copy.
        if (dropped == 0) return 0;

        // Whole-list replacement: the files are not distinct entities.
        JsonObject attrs = issue.CloneAttrs();
        // Entries keep their order and all fields but Stored, so hashes and sizes still appear in
        // the index after the bytes are gone.
        attrs["files"] = new JsonArray(updated.Select(f => (JsonNode)f.ToJson()).ToArray());
        ctx.Replace(issue.With(null, attrs));
        return dropped;
    }

    /// <summary>The issues that issued a given sheet, oldest first.</summary>
    public static List<Issue> OfSheet(IModelView m, string sheetId) =>
        All(m).Where(i => i.Sheets.Contains(sheetId)).ToList();

    /// <summary>One issue act: number, name, recorded time, revision, status, container, an optional pickup folder, an optional note, and its files.</summary>
    public sealed record Issue(
        string Id,
        int Number,
        string Name,
        string At,
        string Revision,
        string Status,
        string Container,
        string? Folder,
        string? Note,
        IReadOnlyList<IssuedFile> Files,
        int? Version)
    {
        /// <summary>The external form of the issue.</summary>
        public JsonObject ToJson() => new()
        {
            ["id"] = Id,
            ["number"] = Number,
            ["name"] = Name,
            ["at"] = At,
            ["revision"] = Revision,
            ["status"] = Status,
            ["container"] = Container,
            ["folder"] = Folder,
            ["note"] = Note,
            ["version"] = Version,
            ["files"] = new JsonArray(Files.Select(f => (JsonNode)f.ToJson()).ToArray()),
        };

        /// <summary>The distinct sheets this issue carried.</summary>
        public IEnumerable<string> Sheets => Files.Where(f => f.SheetId is not null)
                                                  .Select(f => f.SheetId!)
                                                  .Distinct();
    }
}
