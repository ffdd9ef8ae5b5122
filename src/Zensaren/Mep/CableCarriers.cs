using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Cable trays and ladders; the tree names nothing they register, so they register nothing new.</summary>
public static class CableCarriers
{
    public static void Register(IModuleRegistry r) { }
}
