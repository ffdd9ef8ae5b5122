using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Fans and what they serve.</summary>
public static class Fans
{
    /// <summary>Exhaust fans; the tree names nothing they register, so they register nothing new.</summary>
    public static class ExhaustFans
    {
        public static void Register(IModuleRegistry r) { }
    }
}
