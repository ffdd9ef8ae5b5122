namespace Zensaren.Cost;

/// <summary>Amounts of money, kept to the cent.</summary>
public static class Money
{
    public static double Round(double amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
