using System.Text.Json.Nodes;

namespace Zensaren.Platform.Documents;

/// <summary>Checks on what a document's author sends: its input definitions.</summary>
public static class DocumentEditing
{
    /// <summary>Nothing to register beside the documents' commands, which call the checks below.</summary>
    public static void Register(IModuleRegistry r) { }

    /// <summary>The input definitions as stored: each an object with a key of letters, digits, '_' or '-',
    /// no key twice.</summary>
    public static JsonNode InputDefs(JsonArray defs)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stored = new JsonArray();
        foreach (var d in defs)
        {
            var input = DocInput.From(d) ?? throw new CommandException("Each input needs a key.");
            if (!input.Key.All(c => char.IsLetterOrDigit(c) || c is '_' or '-'))
                throw new CommandException($"The input key „{input.Key}” may hold only letters, digits, '_' and '-'.");
            if (!keys.Add(input.Key)) throw new CommandException($"Two inputs have the key „{input.Key}”.");
            stored.Add(input.ToJson());
        }
        return stored;
    }
}
