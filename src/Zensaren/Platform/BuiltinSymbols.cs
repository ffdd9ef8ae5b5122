namespace Zensaren.Platform;

/// <summary>Zensaren's own marks, which a symbol slot may name instead of a project symbol: each
/// slot's built-in drawing, under the slot's name.</summary>
public static class BuiltinSymbols
{
    public static bool Is(string? name) => name is not null && SymbolSlots.Slots.Contains(name);
}
