namespace Zensaren.Cost;

/// <summary>An estimate's totals: the direct cost, the overhead and profit on it, the net, the VAT on
/// the net, and the total.</summary>
public sealed record Totals(Sums Direct, double Overhead, double Profit, double Net, double Vat, double Total)
{
    /// <summary>The totals over the direct sums at the settings' percentages: overhead on the direct
    /// cost, profit on both, VAT on the net.</summary>
    public static Totals Of(Sums direct, EstimateSettings s)
    {
        var overhead = Money.Round(direct.Direct * s.Overhead / 100);
        var profit = Money.Round((direct.Direct + overhead) * s.Profit / 100);
        var net = Money.Round(direct.Direct + overhead + profit);
        var vat = Money.Round(net * s.Vat / 100);
        return new Totals(direct, overhead, profit, net, vat, Money.Round(net + vat));
    }
}
