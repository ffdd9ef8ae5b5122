using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// <summary>One file an issue sent out: the sheet or document it is a copy of, its name and kind (its
/// extension, as "pdf"), its SHA-256 and size, and whether the project file keeps its bytes.</summary>
public sealed record IssuedFile(string? SheetId, string? DocumentId, string Name, string Kind, string Sha256, long Size)
{
    public bool Stored { get; init; }

    public JsonObject ToJson() => new()
    {
        ["sheetId"] = SheetId, ["documentId"] = DocumentId, ["name"] = Name, ["kind"] = Kind,
        ["sha256"] = Sha256, ["size"] = Size, ["stored"] = Stored,
    };

    /// <summary>A file entry as stored; null when it names no file.</summary>
    public static IssuedFile? From(JsonNode? n) =>
        n is JsonObject o && ((string?)o["name"])?.Trim() is { Length: > 0 } name
            ? new IssuedFile((string?)o["sheetId"], (string?)o["documentId"], name,
                  ((string?)o["kind"])?.Trim().ToLowerInvariant() is { Length: > 0 } kind ? kind : KindOf(name),
                  (string?)o["sha256"] ?? "", (long)(Json.Number(o["size"]) ?? 0))
              { Stored = o["stored"] is JsonValue v && v.TryGetValue(out bool s) && s }
            : null;

    /// <summary>A file's kind by its name's extension, lower case.</summary>
    public static string KindOf(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
}
