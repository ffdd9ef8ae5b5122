using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>One row of a price list: an article with its unit prices (material, labour, equipment,
/// transport), its hours and trade; or, when <see cref="Article"/> names another code, a resource of
/// that article, of its <see cref="Kind"/>, used at <see cref="Consumption"/> per unit of the article.</summary>
public sealed record PriceRow(string Code, string Name, string Unit, double Material, double Labour, double Equipment,
    double Transport, double? Hours, string? Trade, string? Article = null, string? Kind = null, double? Consumption = null)
{
    /// <summary>Whether the row is a resource of another article.</summary>
    public bool IsResource => Article is { Length: > 0 };

    /// <summary>The row's own unit price, its four components summed: 0 when the article is composed
    /// from its resources.</summary>
    public double Total => Material + Labour + Equipment + Transport;

    /// <summary>A resource's price: the component of its kind.</summary>
    public double ResourcePrice => Kind switch
    {
        "labour" => Labour,
        "equipment" => Equipment,
        "transport" => Transport,
        _ => Material,
    };

    /// <summary>The row as the price list entity keeps it.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["code"] = Code, ["name"] = Name, ["unit"] = Unit,
            ["material"] = Material, ["labour"] = Labour, ["equipment"] = Equipment, ["transport"] = Transport,
        };
        if (Hours is { } h) o["hours"] = h;
        if (Trade is not null) o["trade"] = Trade;
        if (Article is not null) o["article"] = Article;
        if (Kind is not null) o["kind"] = Kind;
        if (Consumption is { } c) o["consumption"] = c;
        return o;
    }

    /// <summary>A row read back from its JSON, or null when it has no code.</summary>
    public static PriceRow? Read(JsonNode? node) =>
        node is JsonObject o && ((string?)o["code"])?.Trim() is { Length: > 0 } code
            ? new PriceRow(code, (string?)o["name"] ?? "", (string?)o["unit"] ?? "",
                Json.Number(o["material"]) ?? 0, Json.Number(o["labour"]) ?? 0, Json.Number(o["equipment"]) ?? 0,
                Json.Number(o["transport"]) ?? 0, Json.Number(o["hours"]), (string?)o["trade"],
                (string?)o["article"], (string?)o["kind"], Json.Number(o["consumption"]))
            : null;
}
