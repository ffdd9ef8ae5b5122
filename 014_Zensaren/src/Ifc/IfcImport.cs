using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// import.ifc {path | text}: an IFC file into the model. Its IFC4.3 alignments become alignment
/// elements with their layouts.
/// </summary>
public static class IfcImport
{
    public static JsonObject Run(ICommandContext c, JsonObject a)
    {
        string text = (string?)a["text"] ?? ((string?)a["path"] is { } path
            ? File.Exists(path) ? File.ReadAllText(path) : throw new CommandException($"There is no file {path}.")
            : throw new CommandException("Which IFC file? (path or text)"));
        StepFile f;
        try { f = StepFile.Parse(text); }
        catch (Exception e) when (e is InvalidDataException or FormatException or ArgumentException)
        {
            throw new CommandException("Not an IFC file: " + e.Message);
        }
        var ids = new JsonArray();
        var notes = new JsonArray();
        foreach (var read in IfcAlignmentReader.Read(f))
        {
            // The alignment keeps its GlobalId as its id, where no element has it yet.
            string id = f.Get(read.Id)?[0] is string gid && c.Model.Get(gid) is null ? gid : c.NewId();
            c.Add(new Entity(id, AlignmentJson.Class, read.Name ?? $"Alignment {read.Id}",
                new JsonObject { ["alignment"] = AlignmentJson.ToJson(read.Alignment) }));
            ids.Add(id);
        }
        return new JsonObject { ["schema"] = f.Schema, ["ids"] = ids, ["notes"] = notes };
    }
}
