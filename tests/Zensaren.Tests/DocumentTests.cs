using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Platform.Cde;

namespace Zensaren.Tests;

/// Documents, their tables and PDF export, and the issue register, through the engine; then the rules.
public class DocumentTests
{
    static async Task<string> Plant(Engine.Client c, string species, double x) =>
        (string)(await c.Call("addPlanting", new() { ["x"] = x, ["y"] = 0, ["species"] = new JsonArray(species) }))!["id"]!;

    [Fact]
    public async Task ADocumentIsMadeFromATemplateEditedCopiedRefreshedAndDeleted()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        Assert.Contains("no template", await c.Refused("document.create", new() { ["template"] = "nosuch" }));
        var id = (string)(await c.Call("document.create", new() { ["template"] = "report", ["name"] = "Notes" }))!["id"]!;
        Assert.Contains("no known type", await c.Refused("document.update", new() { ["id"] = id, ["blocks"] = new JsonArray(new JsonObject { ["type"] = "poem" }) }));
        await c.Call("document.update", new()
        {
            ["id"] = id, ["lang"] = "en", ["inputs"] = new JsonObject { ["author"] = "Ana" },
            ["blocks"] = new JsonArray(new JsonObject { ["type"] = "paragraph", ["text"] = "By {{input.author}} for {{project.name}} {{nothing}}" },
                new JsonObject { ["type"] = "image", ["src"] = "site.png", ["caption"] = "Site" }),
        });
        var preview = (await c.Call("document.preview", new() { ["id"] = id }))!;
        Assert.StartsWith("By Ana for ", (string?)preview["blocks"]![0]!["text"]);
        Assert.Contains(preview["warnings"]!.AsArray(), w => ((string?)w)!.Contains("{{nothing}}"));
        Assert.Equal("en", (string?)preview["summary"]!["lang"]);
        Assert.Equal("site.png", (string?)(await c.Call("document.images", new() { ["id"] = id }))![0]!["src"]);
        var fields = (await c.Call("document.fields", new() { ["id"] = id }))!;
        Assert.Contains(fields["fields"]!.AsArray(), f => (string?)f!["key"] == "input.author" && (string?)f["value"] == "Ana");
        Assert.Contains(fields["tables"]!.AsArray(), t => (string?)t!["source"] == "planting");
        var copy = (string)(await c.Call("document.duplicate", new() { ["id"] = id }))!["id"]!;
        await c.Call("document.refresh", new() { ["id"] = copy });
        var list = (await c.Call("document.list"))!.AsArray();
        Assert.Equal(["Notes", "Notes (copy)"], list.Select(d => (string?)d!["name"]));
        // The refresh brought the template's blocks back, and kept the answers.
        var again = (await c.Call("document.preview", new() { ["id"] = copy }))!;
        Assert.Equal("Notes (copy)", (string?)again["blocks"]![0]!["text"]);
        Assert.Contains("Prepared by Ana", (string?)again["blocks"]![1]!["text"]);
        await c.Call("document.delete", new() { ["id"] = id });
        Assert.Single((await c.Call("document.list"))!.AsArray());
    }

    [Fact]
    public async Task APlantingScheduleDocumentCountsItsPlantsAndExportsAsAPdf()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await Plant(c, "Oak", 0);
        await Plant(c, "Birch", 5);
        await Plant(c, "Oak", 10);
        var id = (string)(await c.Call("document.create", new() { ["template"] = "plantingSchedule" }))!["id"]!;
        var table = (await c.Call("document.preview", new() { ["id"] = id }))!["blocks"]!.AsArray().Single(b => (string?)b!["type"] == "table")!;
        Assert.Equal("[[\"Birch\",\"tree\",\"1\"],[\"Oak\",\"tree\",\"2\"],[\"Total\",\"\",\"3\"]]", table["rows"]!.ToJsonString());
        Assert.Contains("pdf or html", await c.Refused("document.export", new() { ["id"] = id, ["format"] = "docx" }));
        var pdf = (await c.Call("document.export", new() { ["id"] = id, ["format"] = "pdf" }))!;
        Assert.Equal("Planting schedule.pdf", (string?)pdf["name"]);
        var text = PdfText(Convert.FromBase64String((string)pdf["data"]!));
        Assert.Contains("(Oak) Tj", text);
    }

    /// The PDF's page contents, inflated.
    static string PdfText(byte[] pdf)
    {
        var all = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4", all);
        var text = new StringBuilder();
        for (int at = all.IndexOf("/FlateDecode", StringComparison.Ordinal); at >= 0; at = all.IndexOf("/FlateDecode", at + 1, StringComparison.Ordinal))
        {
            int start = all.IndexOf("stream\n", at, StringComparison.Ordinal) + 7, end = all.IndexOf("\nendstream", start, StringComparison.Ordinal);
            using var z = new ZLibStream(new MemoryStream(pdf, start, end - start), CompressionMode.Decompress);
            using var r = new StreamReader(z, Encoding.Latin1);
            text.Append(r.ReadToEnd());
        }
        return text.ToString();
    }
}
