/*
 * Registers the issue register with the module registry. A single IssueStore is created here and
 * handed to the services. The cde.issue handler captures that same instance, so the bytes it
 * stores end up in the registered store. cde.issue checks each file entry and stores the bytes of
 * the entries that carry data. It then records the issue through CdeIssues.Record and replies with
 * that issue read back as JSON. cde.drop passes an issue id and an optional list of lower-cased
 * kinds to CdeIssues.DropStored, and replies with what it returns.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// <summary>The issue register's commands: cde.issue records an issue of files (their bytes, sent as base64,
/// kept by the project file) and cde.drop lets go of an issue's stored files while keeping its record.</summary>
public static class CdeCommands
{
    public static void Register(IModuleRegistry r)
    {
        // The store is made once per registration. Both the service registry and the cde.issue
        // closure below refer to this one object.
        var store = new IssueStore();
        r.Service(store);
        r.Class(new ClassDescriptor(CdeIssues.Class, "Issue", [], "#7a6f5a", "resource"));

        r.Command("cde.issue", "Issue", (ctx, a) =>
        {
            var files = new List<IssuedFile>();
            foreach (var n in a["files"] as JsonArray ?? [])
            {
                var f = IssuedFile.From(n) ?? throw new CommandException("Each issued file needs its name.");
                // When an entry carries data, its decoded bytes go into the store. The hash that
                // Put returns replaces any sha256 the entry sent, and the size becomes the decoded
                // byte count. An entry without data keeps what it sent but is marked as not
                // stored.
                if ((string?)n!["data"] is { } data)
                {
                    byte[] bytes;
                    try { bytes = Convert.FromBase64String(data); }
                    catch (FormatException) { throw new CommandException($"The data of „{f.Name}” is not base64."); }
                    f = f with { Sha256 = store.Files.Put(bytes), Size = bytes.Length, Stored = true };
                }
                else f = f with { Stored = false };
                // An entry with no document id passes. An id that resolves to nothing, or to an
                // entity of another class, is refused.
                if (f.DocumentId is { } doc && ctx.Model.Get(doc)?.Class != Documents.Documents.Class)
                    throw new CommandException($"„{f.Name}” names no document of this project.");
                files.Add(f);
            }
            if (files.Count == 0) throw new CommandException("An issue sends at least one file.");
            // A missing name, revision, status or container becomes "". A numeric version is
            // truncated to an int, and is null when absent.
            var issue = CdeIssues.Record(ctx, (string?)a["name"] ?? "", (string?)a["revision"] ?? "", (string?)a["status"] ?? "",
                (string?)a["container"] ?? "", (string?)a["folder"], (string?)a["note"], files,
                Json.Number(a["version"]) is { } v ? (int)v : null);
            return CdeIssues.Read(issue).ToJson();
        });

        // When the request has no kinds array, null is passed instead of a list.
        r.Command("cde.drop", "Drop issued files", (ctx, a) => new JsonObject
        {
            ["dropped"] = CdeIssues.DropStored(ctx, (string?)a["id"] ?? "",
                a["kinds"] is JsonArray kinds ? [.. kinds.Select(k => ((string?)k ?? "").ToLowerInvariant())] : null),
        });
    }
}
