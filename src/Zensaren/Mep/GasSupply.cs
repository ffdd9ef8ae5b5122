using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The gas supply's own commands; the tree names none, so it registers nothing new.</summary>
public static class GasSupply
{
    public static void Register(IModuleRegistry r) { }
}
