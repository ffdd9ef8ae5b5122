using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>A document's blocks, in order: heading {text, level 1–3}, paragraph {text}, list {collection, text}
/// (one line an item), table {source, title?}, image {src | view, boundary?, width?, height?, caption?} and
/// pageBreak. Texts hold {{field}} placeholders.</summary>
public static class DocumentBlocks
{
    public static readonly string[] Kinds = ["heading", "paragraph", "list", "table", "image", "pageBreak"];

    /// <summary>Throws on the first block that is not one of the kinds, or lacks what its kind needs.</summary>
    public static void Check(JsonArray blocks)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            string where = $"Block {i + 1}";
            if (blocks[i] is not JsonObject b) throw new CommandException($"{where} is not an object.");
            string? type = (string?)b["type"];
            if (type is null || !Kinds.Contains(type))
                throw new CommandException($"{where} is of no known type ({string.Join(", ", Kinds)}).");
            bool Text(string key) => b[key] is JsonValue v && v.TryGetValue(out string? _);
            if (type is "heading" or "paragraph" or "list" && !Text("text"))
                throw new CommandException($"{where}, a {type}, needs its text.");
            if (type == "heading" && b["level"] is not null && Json.Number(b["level"]) is not (1 or 2 or 3))
                throw new CommandException($"{where}: a heading's level is 1, 2 or 3.");
            if (type == "list" && !Text("collection")) throw new CommandException($"{where}, a list, needs its collection.");
            if (type == "table" && !Text("source")) throw new CommandException($"{where}, a table, needs its source.");
            if (type == "image" && !Text("src") && !Text("view"))
                throw new CommandException($"{where}, an image, needs its picture (src) or a view.");
        }
    }
}
