using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Cost;

namespace Zensaren.Tests;

/// Costing's jobs through the engine as the start joins it, then the rules they rest on.
public class CostTests
{
    static byte[] Data(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "tests", "Zensaren.Tests", "Data", name))) dir = dir.Parent!;
        return File.ReadAllBytes(Path.Combine(dir.FullName, "tests", "Zensaren.Tests", "Data", name));
    }

    static JsonArray RowsOf(Engine engine, string id) => (JsonArray)engine.Hub.Session.Data.Get(id)!.Attrs["rows"]!;

    [Fact]
    public async Task APriceListImportsFromCsvOrXlsxOrTheTemplateAfterItsHeadingsAreConfirmed()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // No map: the guessed headings and the notes come back, and no list is made.
        var guess = (await c.Call("cost.importPriceList", new() { ["name"] = "Prețuri", ["data"] = Convert.ToBase64String(Data("preturi.csv")) }))!;
        Assert.Equal(2, (int)guess["header"]!);
        Assert.Equal(0, (int)guess["map"]!["code"]!);
        Assert.Equal(4, (int)guess["map"]!["labour"]!);
        Assert.Equal(7, (int)guess["map"]!["price"]!);
        Assert.Null(guess["id"]);
        Assert.Equal(5, (int)guess["rows"]!);
        Assert.Equal(1, (int)guess["skipped"]!);
        Assert.Contains(guess["notes"]!.AsArray(), n => ((string)n!).Contains("„ore”"));
        var csv = (string)(await c.Call("cost.importPriceList", new()
        {
            ["name"] = "Prețuri", ["data"] = Convert.ToBase64String(Data("preturi.csv")), ["map"] = guess["map"]!.DeepClone(),
        }))!["id"]!;
        var xlsx = (string)(await c.Call("cost.importPriceList", new()
        {
            ["name"] = "Prețuri (xlsx)", ["data"] = Convert.ToBase64String(Data("preturi.xlsx")), ["map"] = guess["map"]!.DeepClone(),
        }))!["id"]!;
        Assert.Equal(RowsOf(engine, csv).ToJsonString(), RowsOf(engine, xlsx).ToJsonString());
        Assert.Equal(8.5, (double)RowsOf(engine, csv)[0]!["labour"]!);
        Assert.Contains("turnat cu pompa", RowsOf(engine, csv)[1]!.ToJsonString());
        // A table with no code column is refused.
        Assert.Contains("which column holds the code", await c.Refused("cost.importPriceList", new()
        {
            ["name"] = "Fără cod", ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("Denumire;Preț\nBeton;420\n")),
        }));
        // The template imports back with its eighteen rows.
        var text = (string)(await c.Call("cost.priceListTemplate"))!["text"]!;
        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        var templateGuess = (await c.Call("cost.importPriceList", new() { ["name"] = "Template", ["data"] = data }))!;
        var made = (await c.Call("cost.importPriceList", new() { ["name"] = "Template", ["data"] = data, ["map"] = templateGuess["map"]!.DeepClone() }))!;
        Assert.Equal(18, (int)made["rows"]!);
        Assert.Equal(18, RowsOf(engine, (string)made["id"]!).Count);
        Assert.Equal(6.5, (double)RowsOf(engine, (string)made["id"]!)[13]!["material"]!);
    }

    static List<List<string>> Table(params string[] lines) => PriceLists.Csv(string.Join("\n", lines));

    [Fact]
    public void HeadingsAreFoundByExactNamesFirstThenByTheirOpeningWords()
    {
        // Diacritics, dots and case fold away; a title row above is passed over.
        var (header, map) = PriceLists.Guess(Table("Ofertă 2026", "Simbol;Denumirea lucrării;U.M.;Pret manoperă;Mat."));
        Assert.Equal(1, header);
        Assert.Equal([0, 1, 2, 3, 4], new[] { map["code"], map["name"], map["unit"], map["labour"], map["material"] });
        // An opening phrase takes a column only where no exact heading did: "Man. total" is not labour
        // when "Manopera" stands exactly.
        Assert.Equal(2, PriceLists.Guess(Table("Cod;Man. total;Manopera")).Map["labour"]);
        Assert.Equal(1, PriceLists.Guess(Table("Cod;Man. total;Material")).Map["labour"]);
        // A code with no price column is no heading row.
        Assert.Equal(-1, PriceLists.Guess(Table("Cod;Denumire;U.M.")).Header);
    }

    [Fact]
    public void ResourceRowsTakeTheirKindFromTheCellOrTheColumnTheyFill()
    {
        var table = Table("cod;denumire;um;material;manopera;pret;articol parinte;tip resursa;consum",
            "A1;Zidarie;mc;;;;;;",
            "R1;Caramida;buc;0,9;;;A1;;400",
            "R2;Zidar;ora;;35;;A1;;",
            "R3;Macara;ora;;;120;A1;utilaj;0,2",
            "A2;Articol fara pret;;;;;;;",
            "A3;Diverse;buc;;;80;;;");
        var (header, map) = PriceLists.Guess(table);
        var result = PriceLists.Import(table, header, map);
        Assert.Equal(1, result.Skipped);
        var r = result.Rows.ToDictionary(x => x.Code);
        Assert.Equal(("material", 0.9, 400.0), (r["R1"].Kind, r["R1"].ResourcePrice, r["R1"].Consumption));
        Assert.Equal(("labour", 35.0, 1.0), (r["R2"].Kind, r["R2"].ResourcePrice, r["R2"].Consumption));
        // The kind cell wins, and a resource with its kind's column empty takes the total.
        Assert.Equal(("equipment", 120.0), (r["R3"].Kind, r["R3"].Equipment));
        Assert.Equal(80, r["A3"].Material);
        Assert.Contains(result.Notes, n => n.StartsWith("1 row(s) have only a total"));
        Assert.Contains("No price could be read",
            Assert.Throws<Zensaren.Platform.CommandException>(() => PriceLists.Import(Table("cod;pret", ";5"), 0, map)).Message);
    }

    [Fact]
    public async Task AnEstimatePricesTheModelByMaterialAndCountsItsManualLines()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var list = Table("cod;denumire;um;material;manopera;utilaj;transport;articol parinte;consum",
            "CA01A1;Beton in fundatii;mc;420;90;20;18;;",
            "AMP01;Amenajare spatiu verde;mp;12;6;1,5;0,5;;",
            "ZID;Zidarie compusa;mc;;;;;;",
            "R1;Caramida;buc;0,9;;;;ZID;400",
            "R2;Zidar;ora;;35;;;ZID;4",
            "TENC;Tencuiala;mp;15;25;;;;");
        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", list.Select(r => string.Join(";", r)))));
        var guess = (await c.Call("cost.importPriceList", new() { ["name"] = "Lista", ["data"] = data }))!;
        await c.Call("cost.importPriceList", new() { ["name"] = "Lista", ["data"] = data, ["map"] = guess["map"]!.DeepClone() });
        await c.Call("addFlatTerrain", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 40, ["y2"] = 20 });
        var wall = (string)(await c.Call("addRetainingWall", new() { ["points"] = new JsonArray(new JsonArray(2, 5), new JsonArray(12, 5)), ["height"] = 1.5 }))!["id"]!;
        // Architecture's layered wall: its brick core prices as walls, its plaster as a finish.
        await c.Call("addWall", new() { ["points"] = new JsonArray(new JsonArray(0, 30), new JsonArray(6, 30)), ["height"] = 3, ["layers"] = new JsonArray(
            new JsonObject { ["material"] = "Brick", ["thickness"] = 0.25, ["core"] = true }, new JsonObject { ["material"] = "Plaster", ["thickness"] = 0.02 }) });
        var planting = (string)(await c.Call("addPlanting", new() { ["points"] = new JsonArray(new JsonArray(2, 8), new JsonArray(12, 8), new JsonArray(12, 12)) }))!["id"]!;
        var id = (string)(await c.Call("cost.addEstimate", new()
        {
            ["name"] = "Deviz",
            ["settings"] = new JsonObject { ["rules"] = new JsonArray(
                new JsonObject { ["material"] = "Reinforced concrete", ["code"] = "CA01A1" },
                new JsonObject { ["material"] = "Earth", ["code"] = "AMP01", ["chapter"] = "Site works" },
                new JsonObject { ["material"] = "Brick", ["code"] = "ZID" },
                new JsonObject { ["material"] = "Plaster", ["code"] = "TENC" }) },
        }))!["id"]!;
        await c.Call("cost.updateEstimate", new()
        {
            ["id"] = id,
            ["lines"] = new JsonArray(
                new JsonObject { ["code"] = "ZID", ["qty"] = 2 },
                new JsonObject { ["name"] = "Organizare de santier", ["unit"] = "buc", ["qty"] = 1, ["m"] = 500, ["l"] = 1200 },
                new JsonObject { ["code"] = "NU-EXISTA", ["qty"] = 3 }),
        });
        var r = (await c.Call("cost.estimate", new() { ["id"] = id }))!;
        var chapters = r["chapters"]!.AsArray();
        Assert.Equal(["Foundations", "Walls", "Finishes and insulation", "Site works", "Other"], chapters.Select(x => (string)x!["name"]!));
        // The wall's 7.8 m³ of concrete at 548, the terrain's 800 m² at 20.
        Assert.Equal(4274.4, (double)chapters[0]!["direct"]!);
        Assert.Equal([wall], chapters[0]!["lines"]![0]!["elements"]!.AsArray().Select(x => (string)x!));
        // 4.5 m³ of brick at 500, 18 m² of plaster at 40.
        Assert.Equal(2250, (double)chapters[1]!["direct"]!);
        Assert.Equal(720, (double)chapters[2]!["direct"]!);
        Assert.Equal(16000, (double)chapters[3]!["direct"]!);
        // The composed article: 400 bricks at 0.90 and 4 hours at 35 a m³, two m³; and the pinned line.
        var zid = chapters[4]!["lines"]!.AsArray().Single(l => (string?)l!["code"] == "ZID")!;
        Assert.Equal((360.0, 140.0, 1000.0), ((double)zid["m"]!, (double)zid["l"]!, (double)zid["value"]!));
        Assert.Equal(2700, (double)chapters[4]!["direct"]!);
        Assert.Equal(25944.4, (double)r["totals"]!["net"]!);
        Assert.Equal(5448.32, (double)r["totals"]!["vat"]!);
        Assert.Equal(31392.72, (double)r["totals"]!["total"]!);
        Assert.Equal(31392.72, chapters.Sum(x => (double)x!["total"]!), 6);
        // What nothing priced is said: the planting, and the code no list holds.
        Assert.Equal([planting], r["unpriced"]!.AsArray().SelectMany(u => u!["ids"]!.AsArray()).Select(x => (string)x!));
        Assert.Equal(["NU-EXISTA"], r["missing"]!.AsArray().Select(x => (string)x!));
        // A second estimate's own rule for the brick goes before the first one's.
        var other = (string)(await c.Call("cost.addEstimate", new() { ["settings"] = new JsonObject { ["rules"] = new JsonArray(
            new JsonObject { ["material"] = "Brick", ["code"] = "ZID", ["chapter"] = "Masonry" }) } }))!["id"]!;
        Assert.Contains("Masonry", (await c.Call("cost.estimate", new() { ["id"] = other }))!["chapters"]!.AsArray().Select(x => (string)x!["name"]!));
    }

    static EstimateLine Line(string chapter, double qty, double price) =>
        new(chapter + ":x", chapter, "X") { Quantity = qty, M = price, Priced = true };

    [Fact]
    public void NetAndVatAreSharedOverChaptersByTheirDirectCostTheLastTakingTheRest()
    {
        var s = EstimateSettings.Of(new Zensaren.Model.Entity("e", Costing.Class, "E",
            new JsonObject { ["settings"] = new JsonObject { ["overhead"] = 1, ["vat"] = 19 } }));
        EstimateResult Of(params EstimateLine[] lines)
        {
            var chapters = lines.Select((l, i) => new EstimateChapter(l.Chapter, i, [l])).ToList();
            return new EstimateResult(null, s, chapters, Totals.Of(Sums.Of(lines), s), [], []);
        }
        // Net 3.03 and VAT 0.58 over three equal chapters: 0.19 each, rounded, and the last chapter
        // takes what rounding left, so the shares add up to the totals.
        var shares = Costing.Shares(Of(Line("A", 1, 1), Line("B", 1, 1), Line("C", 1, 1)));
        Assert.Equal([1.01, 1.01, 1.01], shares.Select(x => x.Net));
        Assert.Equal([0.19, 0.19, 0.2], shares.Select(x => x.Vat));
        Assert.Equal(3.61, shares.Sum(x => x.Total), 9);
        // With no direct cost at all, the last chapter holds the whole (zero) sum.
        Assert.All(Costing.Shares(Of(Line("A", 0, 5), Line("B", 2, 0))), x => Assert.Equal(0, x.Total));
    }
}
