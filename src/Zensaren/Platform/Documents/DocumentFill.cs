using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>Filling a document: its blocks' {{field}} placeholders take the values of its own fields (name,
/// revision, status, inputs), then those of the services that speak <see cref="IDocumentFields"/>; a list
/// repeats its text for each item of a collection; a table takes the grid of its source.</summary>
public static partial class DocumentFill
{
    [GeneratedRegex(@"\{\{\s*([^{}]+?)\s*\}\}")]
    private static partial Regex Placeholder();

    public static DocFormat FormatOf(IModelView m, Entity doc)
    {
        var book = DraftingResources.Book(m);
        return new DocFormat(doc.Str("lang") ?? "ro", book.Units, book.AreaRounding);
    }

    /// <summary>The culture numbers and dates are written in: the language's, else the invariant one.</summary>
    public static CultureInfo Culture(DocFormat f)
    {
        try { return CultureInfo.GetCultureInfo(f.Lang); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>A length in metres as the format writes it: metres with two decimals, or feet in imperial units.</summary>
    public static string Length(double metres, DocFormat f) => f.Units is "ft-in" or "in"
        ? (metres / 0.3048).ToString("0.00", Culture(f)) + " ft"
        : metres.ToString("0.00", Culture(f)) + " m";

    public static IReadOnlyList<DocInput> Inputs(Entity doc) =>
        [.. (doc.Attrs["inputDefs"] as JsonArray ?? []).Select(DocInput.From).OfType<DocInput>()];

    /// <summary>The document's own fields: its name, template, revision, status and language, and each input's
    /// answer (else its default) as input.&lt;key&gt;.</summary>
    public static IEnumerable<DocField> OwnFields(Entity doc)
    {
        yield return new("document.name", "Name", doc.Name);
        yield return new("document.template", "Template", doc.Str("templateTitle") ?? "");
        yield return new("document.revision", "Revision", doc.Str("revision") ?? "");
        yield return new("document.status", "Status", doc.Str("status") ?? "");
        yield return new("document.lang", "Language", doc.Str("lang") ?? "");
        var answers = doc.Attrs["inputs"] as JsonObject;
        foreach (var i in Inputs(doc))
            yield return new("input." + i.Key, i.Label, (string?)answers?[i.Key] ?? i.Default ?? "");
    }

    public static IEnumerable<DocField> AllFields(IQueryContext q, DocFormat f) =>
        q.Services.All<IDocumentFields>().SelectMany(s => s.Fields(q, f));

    public static IEnumerable<DocCollection> AllCollections(IQueryContext q) =>
        q.Services.All<IDocumentFields>().SelectMany(s => s.Collections);

    /// <summary>The items of a collection, from the service that offers it.</summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f) =>
        q.Services.All<IDocumentFields>().FirstOrDefault(s => s.Collections.Any(c => c.Key == collection))
            is { } owner ? [.. owner.Items(q, collection, f)] : [];

    /// <summary>The text with each placeholder replaced by its field's value; a placeholder that names no
    /// field stays as written, with a warning.</summary>
    public static string Text(string text, IReadOnlyDictionary<string, string> values, List<string> warnings) =>
        Placeholder().Replace(text, m =>
        {
            if (values.TryGetValue(m.Groups[1].Value, out var v)) return v;
            var w = $"„{m.Value}” names no field.";
            if (!warnings.Contains(w)) warnings.Add(w);
            return m.Value;
        });

    /// <summary>The document filled: its acts in order, and what could not be filled.</summary>
    public static (List<DocAct> Acts, List<string> Warnings) Fill(IQueryContext q, Entity doc)
    {
        var f = FormatOf(q.Model, doc);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in OwnFields(doc).Concat(AllFields(q, f))) values.TryAdd(field.Key, field.Value);
        var warnings = new List<string>();
        var answers = doc.Attrs["inputs"] as JsonObject;
        foreach (var i in Inputs(doc))
            if (answers?[i.Key] is null && i.Default is null) warnings.Add($"The input „{i.Label}” has no answer.");
        var tables = q.Services.Get<IDocumentTables>() ?? new ScheduleSourceTables();
        var collections = AllCollections(q).ToList();
        var acts = new List<DocAct>();
        foreach (var b in (doc.Attrs["blocks"] as JsonArray ?? []).OfType<JsonObject>())
        {
            string text = (string?)b["text"] ?? "";
            switch ((string?)b["type"])
            {
                case "heading":
                    acts.Add(new DocAct("heading", Text(text, values, warnings), (int)(Json.Number(b["level"]) ?? 1)));
                    break;
                case "paragraph":
                    acts.Add(new DocAct("paragraph", Text(text, values, warnings)));
                    break;
                case "list":
                    string key = (string?)b["collection"] ?? "";
                    if (collections.FirstOrDefault(c => c.Key == key) is not { } c)
                    {
                        warnings.Add($"There is no collection „{key}”.");
                        break;
                    }
                    foreach (var item in Items(q, key, f))
                    {
                        var own = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
                        foreach (var (k, v) in item) own[c.ItemPrefix + k] = v;
                        acts.Add(new DocAct("item", Text(text, own, warnings)));
                    }
                    break;
                case "table":
                    string source = (string?)b["source"] ?? "";
                    if (tables.Grid(q, source) is not { } grid)
                    {
                        warnings.Add($"There is no table „{source}”.");
                        break;
                    }
                    if ((string?)b["title"] is { } title) grid = grid with { Title = Text(title, values, warnings) };
                    acts.Add(new DocAct("table", grid.Title, Table: grid));
                    break;
                case "image":
                    var view = (string?)b["view"];
                    acts.Add(new DocAct("image", Image: new DocImage((string?)b["src"] ?? "view:" + view, view,
                        DocumentImages.Boundary(b["boundary"]), Json.Number(b["width"]), Json.Number(b["height"]),
                        (string?)b["caption"] is { } caption ? Text(caption, values, warnings) : null)));
                    break;
                case "pageBreak":
                    acts.Add(new DocAct("pageBreak"));
                    break;
            }
        }
        return (acts, warnings);
    }
}
