using System.Text.Json.Nodes;

namespace Zensaren.Platform.Documents;

/// <summary>Templates read from their JSON form: {id, title, isoType, lang, page, blocks, inputs}.</summary>
public static class DocumentTemplates
{
    public static readonly JsonObject A4 = new() { ["width"] = 210, ["height"] = 297, ["margin"] = 20 };

    /// <summary>A template sent whole or shipped: its blocks and inputs are checked as a document's are.</summary>
    public static DocTemplate From(JsonObject o)
    {
        var blocks = o["blocks"] as JsonArray ?? throw new CommandException("A template needs its blocks.");
        DocumentBlocks.Check(blocks);
        var inputs = DocumentEditing.InputDefs(o["inputs"] as JsonArray ?? []);
        string title = ((string?)o["title"])?.Trim() is { Length: > 0 } t ? t : "Document";
        return new DocTemplate(((string?)o["id"])?.Trim() is { Length: > 0 } id ? id : title, title,
            (string?)o["isoType"] is { Length: 2 } iso ? iso.ToUpperInvariant() : "RP",
            ((string?)o["lang"])?.Trim() is { Length: > 0 } lang ? lang : "ro",
            o["page"] as JsonObject ?? A4, blocks,
            [.. ((JsonArray)inputs).Select(DocInput.From).OfType<DocInput>()]);
    }
}
