/*
 * Tests that drive documents through a started engine and a connected client: creating them from
 * templates, filling placeholders, previewing, duplicating, refreshing, exporting to PDF or HTML
 * and issuing those exports into a register that is saved, reopened and pruned. After those come
 * direct checks of the rules underneath: placeholder filling, block validation, revision and
 * status codes, PDF text encoding and PNG row filters. Two helpers read results back. Entry pulls
 * one entry out of the saved project archive, and PdfText inflates the PDF's compressed streams so
 * content operators can be searched as text.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Platform;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Documents;

namespace Zensaren.Tests;

/// Documents, their tables and PDF export, and the issue register, through the engine; then the rules.
public class DocumentTests
{
    /// <summary>
    /// Adds one planting at (x, 0) with a single species and returns the new element's id.
    /// </summary>
    static async Task<string> Plant(Engine.Client c, string species, double x) =>
        (string)(await c.Call("addPlanting", new() { ["x"] = x, ["y"] = 0, ["species"] = new JsonArray(species) }))!["id"]!;

    [Fact]
    public async Task ADocumentIsMadeFromATemplateEditedCopiedRefreshedAndDeleted()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // A template name that does not exist is refused before any document is made.
        Assert.Contains("no template", await c.Refused("document.create", new() { ["template"] = "nosuch" }));
        var id = (string)(await c.Call("document.create", new() { ["template"] = "report", ["name"] = "Notes" }))!["id"]!;
        // Blocks are validated on update, so an unknown block type is rejected rather than stored.
        Assert.Contains("no known type", await c.Refused("document.update", new() { ["id"] = id, ["blocks"] = new JsonArray(new JsonObject { ["type"] = "poem" }) }));
        await c.Call("document.update", new()
        {
            ["id"] = id, ["lang"] = "en", ["inputs"] = new JsonObject { ["author"] = "Ana" },
            ["blocks"] = new JsonArray(new JsonObject { ["type"] = "paragraph", ["text"] = "By {{input.author}} for {{project.name}} {{nothing}}" },
                new JsonObject { ["type"] = "image", ["src"] = "site.png", ["caption"] = "Site" }),
        });
        var preview = (await c.Call("document.preview", new() { ["id"] = id }))!;
        // Only the prefix is asserted, since the project name that fills {{project.name}} is not
        // set by this test.
        Assert.StartsWith("By Ana for ", (string?)preview["blocks"]![0]!["text"]);
        // An unknown placeholder stays in the text and is reported with its own spelling.
        Assert.Contains(preview["warnings"]!.AsArray(), w => ((string?)w)!.Contains("{{nothing}}"));
        Assert.Equal("en", (string?)preview["summary"]!["lang"]);
        Assert.Equal("site.png", (string?)(await c.Call("document.images", new() { ["id"] = id }))![0]!["src"]);
        var fields = (await c.Call("document.fields", new() { ["id"] = id }))!;
        Assert.Contains(fields["fields"]!.AsArray(), f => (string?)f!["key"] == "input.author" && (string?)f["value"] == "Ana");
        Assert.Contains(fields["tables"]!.AsArray(), t => (string?)t!["source"] == "planting");
        var copy = (string)(await c.Call("document.duplicate", new() { ["id"] = id }))!["id"]!;
        await c.Call("document.refresh", new() { ["id"] = copy });
        var list = (await c.Call("document.list"))!.AsArray();
        // The duplicate takes the source's name with " (copy)" added, and the list keeps creation
        // order.
        Assert.Equal(["Notes", "Notes (copy)"], list.Select(d => (string?)d!["name"]));
        // The refresh brought the template's blocks back, and kept the answers.
        var again = (await c.Call("document.preview", new() { ["id"] = copy }))!;
        Assert.Equal("Notes (copy)", (string?)again["blocks"]![0]!["text"]);
        Assert.Contains("Prepared by Ana", (string?)again["blocks"]![1]!["text"]);
        await c.Call("document.delete", new() { ["id"] = id });
        // Deleting the original leaves only the copy.
        Assert.Single((await c.Call("document.list"))!.AsArray());
        // An image may show a storey's own plan, named plan:<storeyId>.
        await c.Call("document.update", new() { ["id"] = copy, ["blocks"] = JsonNode.Parse("""[{"type":"image","view":"plan:storey"}]""")!.AsArray() });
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
        // Rows group plantings by species, sorted by name, with a count column and a closing Total
        // row: Birch 1 and Oak 2 give 3.
        Assert.Equal("[[\"Birch\",\"tree\",\"1\"],[\"Oak\",\"tree\",\"2\"],[\"Total\",\"\",\"3\"]]", table["rows"]!.ToJsonString());
        // Only pdf and html are accepted as export formats.
        Assert.Contains("pdf or html", await c.Refused("document.export", new() { ["id"] = id, ["format"] = "docx" }));
        var pdf = (await c.Call("document.export", new() { ["id"] = id, ["format"] = "pdf" }))!;
        // The file name comes from the template's document name plus the format's extension.
        Assert.Equal("Planting schedule.pdf", (string?)pdf["name"]);
        var text = PdfText(Convert.FromBase64String((string)pdf["data"]!));
        // "(Oak) Tj" is the PDF operator that shows that string, so the species reached the page
        // content.
        Assert.Contains("(Oak) Tj", text);
        // A parcel's corners, numbered as the site plan numbers them.
        await c.Call("addFlatTerrain", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 40, ["y2"] = 30, ["name"] = "Site" });
        await c.Call("setParcel", new() { ["points"] = new JsonArray(new JsonArray(1, 1), new JsonArray(30, 1), new JsonArray(30, 20)) });
        var parcel = (await c.Call("document.create", new() { ["template"] = new JsonObject { ["blocks"] = JsonNode.Parse("""[{"type":"table","source":"parcelCoordinates"}]""") } }))!["id"]!;
        var corners = (await c.Call("document.preview", new() { ["id"] = (string)parcel! }))!["blocks"]![0]!["rows"]!;
        // Each row gives the terrain's name, the corner number in point order, and x and y to
        // three decimals.
        Assert.Equal("""[["Site","1","1.000","1.000"],["Site","2","30.000","1.000"],["Site","3","30.000","20.000"]]""", corners.ToJsonString());
    }

    [Fact]
    public async Task ADocumentsPdfIsIssuedTwiceKeptByTheProjectFileAndDropped()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var doc = (string)(await c.Call("document.create", new() { ["template"] = "report", ["name"] = "Report" }))!["id"]!;
        // Returns the base64 data of the document exported in the given format.
        async Task<string> Export(string format) => (string)(await c.Call("document.export", new() { ["id"] = doc, ["format"] = format }))!["data"]!;
        // Builds one cde.issue request at status S2 in the Shared container, carrying a single
        // file linked to the document.
        JsonObject Issue(string revision, string name, string data) => new()
        {
            ["name"] = "For review", ["revision"] = revision, ["status"] = "S2", ["container"] = "Shared",
            ["files"] = new JsonArray(new JsonObject { ["name"] = name, ["documentId"] = doc, ["data"] = data }),
        };
        string pdf = await Export("pdf");
        // "R1" is no valid revision, and the refusal lists accepted forms such as P01 and P02.
        Assert.Contains("P01, P02", await c.Refused("cde.issue", Issue("R1", "Report.pdf", pdf)));
        var first = (await c.Call("cde.issue", Issue("P01", "Report.pdf", pdf)))!;
        var second = (await c.Call("cde.issue", Issue("P02", "Report.html", await Export("html"))))!;
        // Issues are numbered 1, 2 in the order they are made.
        Assert.Equal([1, 2], new[] { (int)first["number"]!, (int)second["number"]! });
        // The document list reports the latest revision issued for it.
        Assert.Equal("P02", (string?)(await c.Call("document.list"))![0]!["revision"]);
        var file = Path.Combine(engine.UserDir, "issued.zensaren");
        await c.Call("project.save", new() { ["path"] = file });
        // The project is saved and reopened, so the issue count read next comes from the file, not
        // from memory.
        await c.Call("project.open", new() { ["path"] = file });
        var issues = (await c.Call("document.fields", new() { ["id"] = doc }))!["collections"]!.AsArray().Single(k => (string?)k!["key"] == "issues")!;
        Assert.Equal(2, (int)issues["count"]!);
        string pdfSha = (string)first["files"]![0]!["sha256"]!;
        // The stored blob is keyed by the file's SHA-256 and holds exactly the exported PDF bytes.
        Assert.Equal(Convert.FromBase64String(pdf), Entry(file, "issues/blobs/" + pdfSha));
        Assert.Equal(1, (int)(await c.Call("cde.drop", new() { ["id"] = (string)first["id"]!, ["kinds"] = new JsonArray("pdf") }))!["dropped"]!);
        await c.Call("project.save", new() { ["path"] = file });
        // Dropping removes the blob only once the project is saved again.
        Assert.Null(Entry(file, "issues/blobs/" + pdfSha));
        var index = JsonNode.Parse(Entry(file, "issues/index.json"))!;
        // The index still lists both issues, but marks the first one's file as no longer stored.
        Assert.Equal("[false,true]", new JsonArray([.. index["issues"]!.AsArray().Select(i => (JsonNode?)(bool)i!["files"]![0]!["stored"]!)]).ToJsonString());
        // The HTML of the second issue was not of the dropped kind, so its blob remains.
        Assert.NotNull(Entry(file, "issues/blobs/" + (string)second["files"]![0]!["sha256"]!));
    }

    [Fact]
    public void PlaceholdersTakeTheirFieldsAndThoseNamingNoneStayWithOneWarning()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["project.name"] = "Villa", ["input.author"] = "" };
        var warnings = new List<string>();
        // Keys match case-insensitively and with spaces trimmed. An empty value leaves the double
        // space, and the unknown {{x}} stays both times but gives one warning.
        Assert.Equal("Villa by  {{x}} {{x}}", DocumentFill.Text("{{ Project.Name }} by {{input.author}} {{x}} {{x}}", values, warnings));
        Assert.Single(warnings);
        var doc = new Zensaren.Model.Entity("d", "ZensarenDocument", "D", new JsonObject
        {
            ["inputDefs"] = new JsonArray(new JsonObject { ["key"] = "a", ["default"] = "none" }, new JsonObject { ["key"] = "b", ["label"] = "B" }),
            ["inputs"] = new JsonObject { ["b"] = "yes" },
        });
        var own = DocumentFill.OwnFields(doc).ToDictionary(f => f.Key, f => f.Value);
        // Input a has no answer, so it takes its default; b takes its answer from inputs.
        Assert.Equal(("none", "yes"), (own["input.a"], own["input.b"]));
        // A project drawn in feet and inches writes its lengths in feet.
        Assert.Equal("9.84 ft", DocumentFill.Length(3, new DocFormat("en", "ft-in")));
    }

    /// <summary>
    /// Each case pairs a blocks array with a fragment of the message its refusal must contain.
    /// </summary>
    [Theory]
    [InlineData("""[{"type":"heading","text":"T","level":4}]""", "level is 1, 2 or 3")]
    [InlineData("""[{"type":"list","text":"T"}]""", "needs its collection")]
    [InlineData("""[{"type":"image","caption":"T"}]""", "needs its picture")]
    [InlineData("""["text"]""", "is not an object")]
    public void ABlockLackingWhatItsKindNeedsIsRefused(string blocks, string message) =>
        Assert.Contains(message, Assert.Throws<CommandException>(() => DocumentBlocks.Check(JsonNode.Parse(blocks)!.AsArray())).Message);

    /// <summary>
    /// Revisions pass as P or C with two digits ("P1" and "X01" fail). Statuses pass as S0, CR and
    /// A9 but fail as S8 and B0. Both checks must pass for a case to be valid.
    /// </summary>
    [Theory]
    [InlineData("P01", "S0", true)]
    [InlineData("C12", "CR", true)]
    [InlineData("C03", "A9", true)]
    [InlineData("P1", "S2", false)]
    [InlineData("X01", "S2", false)]
    [InlineData("P01", "S8", false)]
    [InlineData("P01", "B0", false)]
    public void RevisionsAndStatusesFollowTheirCodes(string revision, string status, bool valid) =>
        Assert.Equal(valid, CdeRevisions.IsRevision(revision) && CdeRevisions.IsStatus(status));

    [Fact]
    public void APdfsTextKeepsRomanianLettersAndGreekAndMarksWhatItCannotWrite()
    {
        var pen = new Pen("TEXT", "#000000", 0.25);
        pen.Texts.Add(new PenText(new Vec2(20, 20), "(ș) Ж", 2.5));
        pen.Texts.Add(new PenText(new Vec2(20, 30), "α=1", 2.5));
        // One A4 page, 210 × 297, carrying the pen's two texts.
        var text = PdfText(PdfWriter.Write([new PaperPage(210, 297, [pen])]));
        // The brackets are escaped, ș is written as an octal-escaped byte, and Ж, which CanEncode
        // rejects, becomes "?".
        Assert.Contains(@"(\(\217\) ?) Tj", text);
        Assert.Contains("/F5", text);
        // α is shown as "a" in font F5, after which the text returns to F1 for "=1".
        Assert.Contains("(a) Tj /F1", text);
        Assert.False(PdfWriter.CanEncode('Ж'));
        Assert.True(PdfWriter.CanEncode('ț'));
    }

    [Fact]
    public void APngIsReadBackThroughItsRowFilters()
    {
        // Two RGB rows: the first filtered Sub, the second Up.
        byte[] rows = [1, 10, 20, 30, 5, 5, 5, 2, 1, 1, 1, 0, 0, 0];
        var ms = new MemoryStream();
        // Disposing the zlib stream flushes its final block, and leaveOpen keeps ms usable for
        // ToArray afterwards.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(rows);
        // Each chunk is a big-endian length (reversing BitConverter's bytes on a little-endian
        // host), the type, the data and four zero bytes in the CRC place.
        static byte[] Chunk(string kind, byte[] data) => [.. BitConverter.GetBytes(data.Length).Reverse(), .. Encoding.ASCII.GetBytes(kind), .. data, 0, 0, 0, 0];
        // The PNG signature, then an IHDR for a 2 × 2 image at 8 bits per sample with colour type
        // 2 (RGB).
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A,
            .. Chunk("IHDR", [0, 0, 0, 2, 0, 0, 0, 2, 8, 2, 0, 0, 0]), .. Chunk("IDAT", ms.ToArray()), .. Chunk("IEND", [])];
        var r = Raster.Read(png)!;
        Assert.Equal((2, 2, "DeviceRGB", false), (r.W, r.H, r.ColorSpace, r.Jpeg));
        // Row one uses Sub, so its second pixel 5,5,5 plus 10,20,30 gives 15,25,35. Row two uses
        // Up, so 1,1,1 plus the pixel above gives 11,21,31, and 0,0,0 gives 15,25,35.
        Assert.Equal([10, 20, 30, 15, 25, 35, 11, 21, 31, 15, 25, 35], r.Data);
        // Colour type 2 has no alpha channel, so none is returned.
        Assert.Null(r.Alpha);
    }

    static byte[]? Entry(string zip, string name)
    {
        using var z = ZipFile.OpenRead(zip);
        // A missing entry returns null, which lets tests assert that a blob was removed from the
        // archive.
        if (z.GetEntry(name) is not { } e) return null;
        using var s = e.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// The PDF's page contents, inflated.
    static string PdfText(byte[] pdf)
    {
        // Latin1 maps each byte to one char, so string indices double as byte offsets into pdf for
        // the MemoryStream below.
        var all = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4", all);
        var text = new StringBuilder();
        // Each /FlateDecode marker is followed to the next "stream\n". Seven chars are skipped
        // past it, and the data ends before "\nendstream".
        for (int at = all.IndexOf("/FlateDecode", StringComparison.Ordinal); at >= 0; at = all.IndexOf("/FlateDecode", at + 1, StringComparison.Ordinal))
        {
            int start = all.IndexOf("stream\n", at, StringComparison.Ordinal) + 7, end = all.IndexOf("\nendstream", start, StringComparison.Ordinal);
            // ZLibStream is used because FlateDecode data carries a zlib header, which
            // DeflateStream would not accept.
            using var z = new ZLibStream(new MemoryStream(pdf, start, end - start), CompressionMode.Decompress);
            using var r = new StreamReader(z, Encoding.Latin1);
            // Stream contents are joined in file order, so one search covers every page.
            text.Append(r.ReadToEnd());
        }
        return text.ToString();
    }
}
