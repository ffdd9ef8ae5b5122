using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>How an estimate is made, from its `settings` attribute: the price lists it reads (none
/// named: all), whether lines are derived from the model, the grouping of chapters ("chapter" or
/// "storey"), its currency with the rates of other currencies, and the overhead, profit and VAT
/// percentages.</summary>
public sealed class EstimateSettings
{
    public IReadOnlyList<string> PriceLists { get; init; } = [];
    public bool Derive { get; init; } = true;
    public string Grouping { get; init; } = "chapter";
    public string Currency { get; init; } = "RON";
    /// <summary>What one unit of another currency is worth in the estimate's, by ISO code.</summary>
    public IReadOnlyDictionary<string, double> Rates { get; init; } = new Dictionary<string, double>();
    public double Overhead { get; init; }
    public double Profit { get; init; }
    public double Vat { get; init; } = 21;

    /// <summary>The settings of an estimate; the defaults for none.</summary>
    public static EstimateSettings Of(Entity? estimate)
    {
        if (estimate?.Attrs["settings"] is not JsonObject o) return new EstimateSettings();
        return new EstimateSettings
        {
            PriceLists = (o["priceLists"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? [],
            Derive = o["derive"] is not JsonValue d || !d.TryGetValue(out bool b) || b,
            Grouping = (string?)o["grouping"] ?? "chapter",
            Currency = ((string?)o["currency"])?.Trim() is { Length: > 0 } c ? c.ToUpperInvariant() : "RON",
            Rates = (o["rates"] as JsonObject)?.Where(kv => Json.Number(kv.Value) is > 0)
                .ToDictionary(kv => kv.Key.ToUpperInvariant(), kv => Json.Number(kv.Value)!.Value) ?? [],
            Overhead = Json.Number(o["overhead"]) ?? 0,
            Profit = Json.Number(o["profit"]) ?? 0,
            Vat = Json.Number(o["vat"]) ?? 21,
        };
    }

    /// <summary>An amount in another currency, in the estimate's: at its rate, or as it is when the
    /// currency is the estimate's or has no rate.</summary>
    public double Convert(double amount, string fromCurrency) =>
        string.Equals(fromCurrency, Currency, StringComparison.OrdinalIgnoreCase) ? amount
        : Rates.TryGetValue(fromCurrency.ToUpperInvariant(), out var rate) ? amount * rate : amount;
}
