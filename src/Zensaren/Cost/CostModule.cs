using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>Costing joined to the engine: price lists imported from a contractor's .xlsx or CSV file
/// (or the indicative template), and estimates (IfcCostSchedule) priced from the model's quantities
/// and their manual lines.</summary>
public sealed class CostModule : IZensarenModule
{
    public string Id => "cost";
    public string Name => "Cost";

    public void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(PriceLists.Class, "Price list", [], Group: "resource"));
        r.Class(new ClassDescriptor(Costing.Class, "Estimate", [], Group: "resource"));

        // The file's table, its headings guessed (or the map the window confirmed), its rows read. With
        // no map the list is not made: the guessed headings and the notes come back for the window to
        // confirm.
        r.Command("cost.importPriceList", "Import price list", (ctx, a) =>
        {
            byte[] data;
            try { data = Convert.FromBase64String((string?)a["data"] ?? throw new CommandException("Which file? (data)")); }
            catch (FormatException) { throw new CommandException("The file's data is not base64."); }
            var table = PriceLists.Table(data);
            var (header, map) = PriceLists.Guess(table);
            var given = a["map"] as JsonObject;
            if (given is not null)
            {
                map = PriceLists.Fields.ToDictionary(f => f, f => Json.Number(given[f]) is { } c ? (int?)c : null);
                header = Json.Number(a["header"]) is { } h ? (int)h : header;
            }
            var result = PriceLists.Import(table, header, map);
            var answer = new JsonObject
            {
                ["header"] = header,
                ["map"] = new JsonObject(map.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
                ["headings"] = header >= 0 ? new JsonArray([.. table[header]]) : new JsonArray(),
                ["rows"] = result.Rows.Count,
                ["skipped"] = result.Skipped,
                ["notes"] = new JsonArray([.. result.Notes]),
            };
            if (given is null) return answer;
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "Price list";
            var e = new Entity(ctx.NewId(), PriceLists.Class, name,
                PriceLists.Attrs(result.Rows, (string?)a["currency"] ?? "RON", null, false));
            ctx.Add(e);
            answer["id"] = e.Id;
            return answer;
        });

        r.Query("cost.priceListTemplate", (q, a) => new JsonObject
        {
            ["name"] = "price-list-template.csv",
            ["text"] = PriceLists.TemplateCsv(),
        });
   
        r.Command("cost.addEstimate", "Estimate", (ctx, a) =>
        {
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "Estimate";
            var e = new Entity(ctx.NewId(), Costing.Class, name, new JsonObject
            {
                ["settings"] = Settings(a["settings"]) ?? new JsonObject(),
                ["lines"] = new JsonArray(),
            });
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });

        // The manual lines replace the estimate's when given, the settings likewise. A line without an id
        // gets one, so that no two lines share the key they are kept under.
        r.Command("cost.updateEstimate", "Change estimate", (ctx, a) =>
        {
            var e = Spatial.Require(ctx.Model, (string?)a["id"], Costing.Class);
            var attrs = e.CloneAttrs();
            if (a["lines"] is { } given)
            {
                if (given is not JsonArray lines || lines.Any(l => l is not JsonObject))
                    throw new CommandException("The lines are a list of rows ({id, chapter, code, name, unit, qty, m, l, e, t}).");
                var seen = new HashSet<string>();
                var kept = new JsonArray();
                foreach (var line in lines.Cast<JsonObject>().Select(l => (JsonObject)l.DeepClone()))
                {
                    if ((string?)line["id"] is not { Length: > 0 } id || !seen.Add(id)) line["id"] = ctx.NewId();
                    kept.Add(line);
                }
                attrs["lines"] = kept;
            }
            if (a["settings"] is not null) attrs["settings"] = Settings(a["settings"]);
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Query("cost.estimate", (q, a) => EstimateJson.Of(Costing.Compute(q, Costing.EstimateOf(q.Model, (string?)a["id"]))));
    }

    /// <summary>The settings as given: an object, or the command is refused.</summary>
    private static JsonObject? Settings(JsonNode? node) => node switch
    {
        null => null,
        JsonObject o => (JsonObject)o.DeepClone(),
        _ => throw new CommandException("The settings are an object ({priceLists, derive, grouping, currency, rates, overhead, profit, vat, rules})."),
    };
}
