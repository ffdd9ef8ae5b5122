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
        while (!File.Exists(Path.Combine(dir.FullName, "tests", "Zensaren.Tests", "data", name))) dir = dir.Parent!;
        return File.ReadAllBytes(Path.Combine(dir.FullName, "tests", "Zensaren.Tests", "data", name));
    }

    static JsonArray RowsOf(Engine engine, string id) => (JsonArray)engine.Hub.Session.Data.Get(id)!.Attrs["rows"]!;

    [Fact]
    public async Task APriceListImportsFromCsvOrXlsxAfterItsHeadingsAreConfirmed()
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
    }

    [Fact]
    public async Task TheTemplateImportsBackWithItsEighteenRows()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var text = (string)(await c.Call("cost.priceListTemplate"))!["text"]!;
        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        var guess = (await c.Call("cost.importPriceList", new() { ["name"] = "Template", ["data"] = data }))!;
        var made = (await c.Call("cost.importPriceList", new() { ["name"] = "Template", ["data"] = data, ["map"] = guess["map"]!.DeepClone() }))!;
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
}
