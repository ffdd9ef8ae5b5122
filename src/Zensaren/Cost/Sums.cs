namespace Zensaren.Cost;

/// <summary>What lines add up to: by component, their hours, and the direct cost (the lines' values).</summary>
public sealed record Sums(double Material, double Labour, double Equipment, double Transport, double Hours, double Direct)
{
    public static Sums Of(IEnumerable<EstimateLine> lines)
    {
        double m = 0, l = 0, e = 0, t = 0, h = 0, direct = 0;
        foreach (var x in lines)
        {
            m += x.Quantity * x.M; l += x.Quantity * x.L; e += x.Quantity * x.E; t += x.Quantity * x.T;
            h += x.Quantity * (x.Hours ?? 0);
            direct += x.Value;
        }
        return new Sums(Money.Round(m), Money.Round(l), Money.Round(e), Money.Round(t), Math.Round(h, 2), Money.Round(direct));
    }
}
