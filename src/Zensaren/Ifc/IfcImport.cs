using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// import.ifc {path | text}: an IFC file into the model. Its IFC4.3 alignments become alignment
/// elements with their layouts; its members whose bodies are extrusions go to the modules' recognizers,
/// which make elements of their own of those whose shape reads as one of theirs.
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
        var recognizers = c.Services.All<IIfcRecognizer>();
        var rc = new RecognitionContext(c.Services);
        var products = new IfcProducts(f);
        var storeys = new Dictionary<int, string>();
        foreach (var cls in IfcExport.ClassNames)
        {
            var takers = recognizers.Where(r => r.Takes(cls)).ToList();
            if (takers.Count == 0) continue;
            foreach (var p in f.OfType(cls))
            {
                var (prisms, note) = products.Prisms(p);
                var storey = products.StoreyOf(p) is { Type: "IFCBUILDINGSTOREY" } s ? StoreyOf(s) : Spatial.Storeys(c.Model).FirstOrDefault()?.Id ?? "";
                // The element keeps its GlobalId as its id, where no element has it yet.
                string gid = p[0] is string g && c.Model.Get(g) is null ? g : c.NewId();
                var e = new ForeignElement(cls, gid, p[2] as string, storey, products.MaterialOf(p), products.TypeNameOf(p), prisms, note);
                // Each recognizer that takes the class is asked in turn, until one makes an element of it.
                if (takers.Select(r => r.Recognize(c, e, rc)).FirstOrDefault(id => id is not null) is { } id) ids.Add(id);
            }
        }
        foreach (var r in recognizers) r.Finish(c, rc);
        foreach (var n in rc.Notes.Distinct()) notes.Add(n);
        return new JsonObject { ["schema"] = f.Schema, ["ids"] = ids, ["notes"] = notes };

        // The model's storey at the file's storey's height (or of its name); a new one where there is none.
        string StoreyOf(StepEntity s)
        {
            if (storeys.TryGetValue(s.Id, out var id)) return id;
            double z = products.Elevation(s);
            var found = Spatial.Storeys(c.Model).FirstOrDefault(x => Math.Abs(x.Num("elevation") - z) < 1e-3)
                ?? Spatial.Storeys(c.Model).FirstOrDefault(x => x.Name == s[2] as string);
            if (found is null && c.Model.OfClass("IfcBuilding").FirstOrDefault() is { } building)
            {
                found = new Entity(c.NewId(), Spatial.Storey, s[2] as string ?? $"Level {z:0.00}", new JsonObject { ["elevation"] = z, ["height"] = 3.0 });
                c.Add(found);
                c.AddRelation(new Relation(c.NewId(), Assemblies.Aggregates, building.Id, [found.Id]));
            }
            return storeys[s.Id] = found?.Id ?? "";
        }
    }
}
