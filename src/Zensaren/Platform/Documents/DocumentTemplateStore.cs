using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>The templates documents are made from: those shipped with the engine; a request may also send a
/// template whole.</summary>
public static class DocumentTemplateStore
{
    // The shipped templates, in their plainest form.
    private const string ShippedJson = """
        [
          { "id": "report", "title": "Technical report", "isoType": "RP", "lang": "en",
            "inputs": [ { "key": "author", "label": "Author" }, { "key": "purpose", "label": "Purpose", "default": "" } ],
            "blocks": [
              { "type": "heading", "level": 1, "text": "{{document.name}}" },
              { "type": "paragraph", "text": "Project: {{project.name}}\nPrepared by {{input.author}}, {{date}}" },
              { "type": "paragraph", "text": "{{input.purpose}}" },
              { "type": "heading", "level": 2, "text": "Storeys" },
              { "type": "list", "collection": "storeys", "text": "{{storey.name}}: {{storey.elevation}}" }
            ] },
          { "id": "plantingSchedule", "title": "Planting schedule", "isoType": "SH", "lang": "en",
            "inputs": [ { "key": "author", "label": "Author" } ],
            "blocks": [
              { "type": "heading", "level": 1, "text": "{{document.name}}" },
              { "type": "paragraph", "text": "Project: {{project.name}}, {{date}}, {{input.author}}" },
              { "type": "table", "source": "planting" }
            ] }
        ]
        """;

    public static IReadOnlyList<DocTemplate> Shipped { get; } =
        [.. JsonNode.Parse(ShippedJson)!.AsArray().Select(t => DocumentTemplates.From(t!.AsObject()))];

    /// <summary>Nothing to register beside the documents' commands: the store is read through them.</summary>
    public static void Register(IModuleRegistry r) { }

    /// <summary>A shipped template by id; null when there is none.</summary>
    public static DocTemplate? Find(IModelView m, string? id) => Shipped.FirstOrDefault(t => t.Id == id);

    /// <summary>The template a request names: an id, or a whole template object.</summary>
    public static DocTemplate Resolve(IModelView m, JsonNode? asked) => asked switch
    {
        JsonObject o => DocumentTemplates.From(o),
        JsonValue v when v.TryGetValue(out string? id) => Find(m, id.Trim())
            ?? throw new CommandException($"There is no template „{id}”. The engine ships {string.Join(", ", Shipped.Select(t => t.Id))}."),
        _ => throw new CommandException("Which template? (template: an id or a template)"),
    };
}
