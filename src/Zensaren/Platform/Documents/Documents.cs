using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>Documents: copies of a <see cref="DocTemplate">template</see>, each with
/// its own name, language, inputs, revision and status, edited through commands
/// and read through queries.<para>
/// Fields and collections come from the services that speak
/// <see cref="IDocumentFields"/>; the core answers for itself as well.</para></summary>
public static class Documents
{
    public const string Class = "ZensarenDocument";

    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    /// <summary>A name no other document holds, compared without regard to case.</summary>
    private static string Unique(IModelView m, string name, string? except = null)
    {
        // The document being renamed is left out of the taken names, so keeping its own name, or
        // changing only its case, does not get a suffix.
        var taken = All(m).Where(d => d.Id != except).Select(d => d.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Zensaren.Model.Names.Free(taken.Contains, name);
    }

    public static Entity Require(IModelView m, string? id)
        => m.Get(id ?? "") is { } d && d.Class == Class
            ? d : throw new CommandException("There is no such document.");

    /// <summary>The sheet type a document is drawn on: the stored two-letter type, else RP.</summary>
    public static string IsoType(Entity doc) => doc.Str("isoType") is { Length: 2 } t ? t : "RP";

    /// <summary>Copy the template's id, title, sheet type, page, blocks and input
    /// definitions into a document's attributes.</summary>
    private static void FromTemplate(JsonObject attrs, DocTemplate t)
    {
        attrs["template"] = t.Id;
        attrs["templateTitle"] = t.Title;
        attrs["isoType"] = t.IsoType;
        // JsonNode instances can belong to only one parent, so the page and blocks are deep-cloned
        // rather than attached straight from the template.
        attrs["page"] = t.Page.DeepClone();
        attrs["blocks"] = t.Blocks.DeepClone();
        // Input definitions are stored as their JSON form, rebuilt from the template each time.
        attrs["inputDefs"] = new JsonArray([..t.Inputs.Select(i => i.ToJson())]);
    }

    /// <summary>Make a document from a template, with no answers yet, named as asked
    /// or after the template.</summary>
    public static Entity Create(ICommandContext ctx, DocTemplate t, string? name)
    {
        var attrs = new JsonObject { ["lang"] = t.Lang, ["inputs"] = new JsonObject() };
        FromTemplate(attrs, t);
        var e = new Entity(ctx.NewId(), Class, Unique(ctx.Model,
            name?.Trim() is { Length: > 0 } n ? n : t.Title), attrs);
        ctx.Add(e);
        return e;
    }

    public static JsonObject Summary(Entity d) => new()
    {
        ["id"] = d.Id, ["name"] = d.Name,
        ["template"] = d.Str("template"), ["templateTitle"] = d.Str("templateTitle"),
        ["lang"] = d.Str("lang"), ["revision"] = d.Str("revision"), ["status"] = d.Str("status"),
        ["isoType"] = IsoType(d)
    };

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Document", [], "#4a6fa5", "resource"));
        r.Service<IDocumentFields>(new CoreDocumentFields());
        ProjectInfo.Register(r);
        DocumentEditing.Register(r);
        DocumentTemplateStore.Register(r);

        r.Command("document.create", "New document", (ctx, a) =>
        {
            var tpl = DocumentTemplateStore.Resolve(ctx.Model, a["template"]);
            var d = Create(ctx, tpl, (string?)a["name"]);
            return new JsonObject { ["id"] = d.Id };
        });

        r.Command("document.update", "Change document", (ctx, a) =>
        {
            // Answers are merged into the ones already stored: a string sets an
            // answer, anything else removes it, and answers not mentioned are kept.
            var doc = Require(ctx.Model, (string?)a["id"]);
            var attrs = doc.CloneAttrs();
            // Sending "lang" as null, empty or whitespace resets it to "ro"; leaving the key out
            // keeps the stored language.
            if (a.ContainsKey("lang")) attrs["lang"] = ((string?)a["lang"])?.Trim() is { Length: > 0 } l ? l : "ro";
            if (a["page"] is JsonObject page) attrs["page"] = page.DeepClone();
            // Blocks are checked, and then their image boundaries, before anything is stored. A
            // failed check throws and nothing is replaced.
            if (a["blocks"] is JsonArray items) DocumentBlocks.Check(items);
            if (a["blocks"] is JsonArray blocks)
            {
                DocumentImages.CheckBoundaries(ctx.Model, blocks);
                attrs["blocks"] = blocks.DeepClone();
            }
            if (a["inputDefs"] is JsonArray defs)
                attrs["inputDefs"] = DocumentEditing.InputDefs(defs);
            if (a["inputs"] is JsonObject inputs)
            {
                // When the document has no inputs object yet, the merge starts from an empty one.
                var merged = (attrs["inputs"] as JsonObject)?.DeepClone() as JsonObject
                             ?? new JsonObject();
                foreach (var (k, node) in inputs)
                    if (node is JsonValue v && v.TryGetValue<string>(out var s)) merged[k] = s;
                    else merged.Remove(k);
                attrs["inputs"] = merged;
            }
            // A new name must not be empty and is made unique among the documents.
            string? rename = null;
            // Only a "name" key that is present triggers renaming. It throws when the value is
            // blank, and otherwise leaves rename null so the name is unchanged.
            if (a.ContainsKey("name"))
            {
                if (((string?)a["name"])?.Trim() is not { Length: > 0 } n)
                    throw new CommandException("A document needs a name.");
                rename = Unique(ctx.Model, n, doc.Id);
            }
            // Every change is written in a single replacement, after all the checks have passed.
            ctx.Replace(doc.With(name: rename, attrs: attrs));
            return null;
        });

        r.Command("document.delete", "Delete document", (ctx, a) =>
        {
            ctx.Remove(Require(ctx.Model, (string?)a["id"]).Id);
            return null;
        });

        r.Command("document.duplicate", "Duplicate document", (ctx, a) =>
        {
            var src = Require(ctx.Model, (string?)a["id"]);
            var attrs = src.CloneAttrs();
            // The copy keeps the template, answers, page and blocks, but starts with no revision
            // or status.
            attrs.Remove("revision"); attrs.Remove("status");
            var d = new Entity(ctx.NewId(), Class,
                Unique(ctx.Model, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : src.Name + " (copy)"),
                attrs);
            ctx.Add(d);
            return new JsonObject { ["id"] = d.Id };
        });

        // Refresh re-applies a template — the one sent with the request, else the
        // stored one the document was made from — to the document's page, blocks
        // and input definitions; everything else, the answers included, is kept.
        r.Command("document.refresh", "Update from template", (ctx, a) =>
        {
            var doc = Require(ctx.Model, (string?)a["id"]);
            // A template object sent with the request takes precedence over the stored template
            // id. The stored one must still be found, or the command throws.
            var t = a["template"] is JsonObject asked
                ? DocumentTemplates.From(asked)
                : DocumentTemplateStore.Find(ctx.Model, doc.Str("template"))
                  ?? throw new CommandException(
                      "The template „" + doc.Str("template") + "” is not in this Zensaren.");
            var attrs = doc.CloneAttrs();
            FromTemplate(attrs, t);
            // No new name is passed, so a refresh touches only the attributes written by
            // FromTemplate.
            ctx.Replace(doc.With(null, attrs));
            return null;
        });

        r.Query("document.list", (q, _) =>
            new JsonArray([.. All(q.Model).Select(d => Summary(d))]));

        // Every field a placeholder can name, with its formatted value: the
        // document's own, then those of the core and of the services; the
        // collections with their item keys and counts; and the table sources.
        r.Query("document.fields", (q, a) =>
        {
            // Without an id there is no document. Its own fields are then skipped, and the format
            // comes from the "lang" argument or "ro" plus the drafting book's units and area
            // rounding.
            var doc = ((string?)a["id"]) is { } id ? Require(q.Model, id) : null;
            var f = doc is not null ? DocumentFill.FormatOf(q.Model, doc)
                : new DocFormat((string?)a["lang"] ?? "ro", DraftingResources.Book(q.Model).Units,
                    DraftingResources.Book(q.Model).AreaRounding);
            var fields = (doc is not null ? DocumentFill.OwnFields(doc) : [])
                .Concat(DocumentFill.AllFields(q, f));
            // When no service provides table sources, the schedule sources are used.
            var tables = q.Services.Get<IDocumentTables>() ?? new ScheduleSourceTables();
            return new JsonObject
            {
                ["fields"] = new JsonArray([..fields.Select(x => (JsonNode)new JsonObject
                {
                    ["key"] = x.Key, ["label"] = x.Label, ["value"] = x.Value
                })]),
                ["collections"] = new JsonArray([..DocumentFill.AllCollections(q).Select(c =>
                    (JsonNode)new JsonObject
                    {
                        ["key"] = c.Key, ["label"] = c.Label, ["itemPrefix"] = c.ItemPrefix,
                        ["fields"] = new JsonArray([..DocumentFill.Items(q, c.Key, f)
                            .FirstOrDefault()?.Keys.Select(k => (JsonNode)k) ?? []]),
                        ["count"] = DocumentFill.Items(q, c.Key, f).Count
                    })]),
                ["tables"] = new JsonArray([..tables.Choices(q).Select(t =>
                    (JsonNode)new JsonObject
                    {
                        ["source"] = t.Source, ["label"] = t.Label
                    })])
            };
        });

        // The filled document with its warnings, and its summary.
        r.Query("document.preview", (q, a) =>
        {
            var doc = Require(q.Model, (string?)a["id"]);
            // Preview and images both fill the whole document. Images discard the warnings.
            var (acts, warnings) = DocumentFill.Fill(q, doc);
            var j = DocumentJson.Document(acts, warnings, doc);
            j["summary"] = Summary(doc);
            return j;
        });

        r.Query("document.images", (q, a) =>
        {
            var (acts, _) = DocumentFill.Fill(q, Require(q.Model, (string?)a["id"]));
            return new JsonArray([.. DocumentJson.Images(acts).Select(i => (JsonNode)DocumentJson.Image(i))]);
        });

        r.Query("document.export", (q, a) => DocumentExport.Export(q,
            Require(q.Model, (string?)a["id"]), (string?)a["format"], a["images"]));
    }
}

/// <summary>How values are formatted when a document is filled: the language,
/// the units and, optionally, the step areas are rounded to.</summary>
public sealed record DocFormat(string Lang, string Units, double? AreaStep = null)
{
    /// <summary>
    /// A new record is built on each access: Romanian, metric, with no area rounding.
    /// </summary>
    public static DocFormat Ro => new("ro", "metric", null);
}

/// <summary>One answer to a placeholder: its key, its label and the text it becomes.</summary>
public sealed record DocField(string Key, string Label, string Value);

/// <summary>A collection of items: its key, its label and the prefix of its items' keys.</summary>
public sealed record DocCollection(string Key, string Label, string ItemPrefix);

/// <summary>What a service answers when a document is filled: the fields it
/// provides and, optionally, collections with their items.</summary>
public interface IDocumentFields
{
    IEnumerable<DocField> Fields(IQueryContext q, DocFormat f);
    /// <summary>
    /// By default a service provides no collections and no items, only fields.
    /// </summary>
    IEnumerable<DocCollection> Collections => [];
    IEnumerable<IReadOnlyDictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f) => [];
}
