/*
 * Turns a computed EstimateResult into the single JSON object the window reads. The chapters come
 * from Costing.Shares, each with its direct sum, its share of net, VAT and total, and its lines
 * with their resources and per-element shares. After them come the estimate-wide totals, the
 * unpriced element groups and the missing codes. The id and name are null when the result has no
 * estimate entity.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Cost;

/// <summary>An estimate as the window reads it: its chapters with their lines and their share of the
/// net and VAT, the totals, the elements nothing priced and the codes no list holds.</summary>
public static class EstimateJson
{
    public static JsonObject Of(EstimateResult r)
    {
        // Copies any string sequence into a JsonArray; used for a line's elements and tasks, an
        // unpriced group's ids and the missing codes.
        static JsonArray Strings(IEnumerable<string> s) => new([.. s]);
        // The direct sums feed the material, labour, equipment, transport, hours and direct
        // fields; overhead, profit, net, VAT and total come from Totals itself.
        var d = r.Totals.Direct;
        // Quantities are rounded to six decimals, so 2.0000000001 shows as 2; the unit price goes
        // through Money.Round, while value is EstimateLine.Value, which is already rounded.
        return new JsonObject
        {
            ["id"] = r.Estimate?.Id,
            ["name"] = r.Estimate?.Name,
            ["currency"] = r.Settings.Currency,
            ["chapters"] = new JsonArray([.. Costing.Shares(r).Select(c => new JsonObject
            {
                ["name"] = c.Chapter.Name,
                ["direct"] = c.Chapter.Sums.Direct,
                ["net"] = c.Net, ["vat"] = c.Vat, ["total"] = c.Total,
                ["lines"] = new JsonArray([.. c.Chapter.Lines.Select(l => new JsonObject
                {
                    ["key"] = l.Key, ["code"] = l.Code, ["name"] = l.Name, ["unit"] = l.Unit,
                    ["qty"] = Math.Round(l.Quantity, 6), ["m"] = l.M, ["l"] = l.L, ["e"] = l.E, ["t"] = l.T,
                    ["price"] = Money.Round(l.Price), ["value"] = l.Value, ["hours"] = l.Hours, ["trade"] = l.Trade,
                    ["priced"] = l.Priced, ["manual"] = l.Manual,
                    ["elements"] = Strings(l.Elements), ["tasks"] = Strings(l.Tasks),
                    ["resources"] = new JsonArray([.. l.Resources.Select(x => new JsonObject
                    {
                        ["kind"] = x.Kind, ["code"] = x.Code, ["name"] = x.Name, ["unit"] = x.Unit,
                        ["consumption"] = x.Consumption, ["price"] = x.Price, ["trade"] = x.Trade,
                    })]),
                    ["shares"] = new JsonArray([.. l.Shares.Select(x => new JsonObject
                    {
                        ["element"] = x.Element, ["part"] = x.Part, ["qty"] = Math.Round(x.Quantity, 6),
                    })]),
                })]),
            })]),
            ["totals"] = new JsonObject
            {
                ["material"] = d.Material, ["labour"] = d.Labour, ["equipment"] = d.Equipment, ["transport"] = d.Transport,
                ["hours"] = d.Hours, ["direct"] = d.Direct, ["overhead"] = r.Totals.Overhead, ["profit"] = r.Totals.Profit,
                ["net"] = r.Totals.Net, ["vat"] = r.Totals.Vat, ["total"] = r.Totals.Total,
            },
            ["unpriced"] = new JsonArray([.. r.Unpriced.Select(u => new JsonObject
            {
                ["type"] = u.Type, ["class"] = u.Class, ["name"] = u.Name, ["count"] = u.Count, ["ids"] = Strings(u.Ids),
            })]),
            ["missing"] = Strings(r.Missing),
        };
    }
}
