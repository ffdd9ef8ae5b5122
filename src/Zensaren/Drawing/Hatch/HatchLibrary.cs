/*
 * Holds the built-in hatch patterns as pattern-file text, parsed once into a static list with one
 * more pattern appended, and looks patterns up by name. A lookup searches the caller's patterns
 * before the built-ins, so a standard's pattern with a built-in's name is the one returned.
 */
namespace Zensaren.Drawing.Hatch;

/// <summary>The built-in hatch patterns, and the lookup that prefers the standard's own.</summary>
public static class HatchLibrary
{
    /// <summary>
    /// Each pattern opens with a "*NAME, description" line; each line after it is one line family:
    /// angle, origin x,y, shift along and offset between lines, then any dashes (positive drawn,
    /// negative gaps). A header with no lines after it, as SOLID here, has no families.
    /// </summary>
    private const string BuiltIn = """
        *SOLID, Solid fill
        *ANSI31, Iron, brick, masonry
        45, 0,0, 0,3.175
        *ANSI32, Steel
        45, 0,0, 0,9.525
        45, 4.49013,0, 0,9.525
        *ANSI37, Lead, plastic
        45, 0,0, 0,3.175
        135, 0,0, 0,3.175
        *CONCRETE, Concrete
        45, 0,0, 4.5,4.5, 3,-1.5
        135, 0,0, 4.5,4.5, 2,-2.5
        *EARTH, Earth
        0, 0,0, 6.35,6.35, 6.35,-6.35
        0, 0,2.38125, 6.35,6.35, 6.35,-6.35
        0, 0,4.7625, 6.35,6.35, 6.35,-6.35
        90, 0.79375,5.55625, 6.35,6.35, 6.35,-6.35
        90, 3.175,5.55625, 6.35,6.35, 6.35,-6.35
        90, 5.55625,5.55625, 6.35,6.35, 6.35,-6.35
        *INSULATION, Insulation
        0, 0,0, 0,3.175
        0, 0,1.5875, 0,3.175, 1.5875,-1.5875
        *GRAVEL, Gravel and sand
        0, 0,0, 2,2, 0.4,-1.6
        60, 1,0, 2,2, 0.4,-1.6
        *WOOD, Timber
        0, 0,0, 0,2, 5,-1
        *BRICK, Brick
        0, 0,0, 0,6.35
        90, 0,0, 6.35,6.35, 6.35,-6.35
        *MASONRY, Brick, stone masonry
        45, 0,0, 0,3.175
        *BLOCK, Blockwork
        45, 0,0, 0,6.35
        135, 0,0, 0,6.35
        *RIGID, Rigid insulation
        45, 0,0, 0,1.5875
        135, 0,0, 0,1.5875
        *WOODCROSS, Plywood, OSB
        0, 0,0, 0,1.5875
        90, 0,0, 0,6.35
        *STEEL, Steel
        45, 0,0, 0,9.525
        45, 4.49013,0, 0,9.525
        *SAND, Sand
        0, 0,0, 1.5875,1.5875, 0.1,-1.4875
        *GYPSUM, Plaster, gypsum
        0, 0,0, 0.79375,0.79375, 0.1,-0.69375
        *TILES, Tiles
        0, 0,0, 0,3.175
        90, 0,0, 0,3.175
        *HORIZONTAL, Horizontal lines
        0, 0,0, 0,3.175
        *VERTICAL, Vertical lines
        90, 0,0, 0,3.175
        *LINES45, Lines at 45°
        45, 0,0, 0,3.175
        *STONE, Stone
        0, 0,0, 0,6.35
        90, 0,0, 6.35,6.35, 3.175,-9.525
        *BOARDS, Boards
        0, 0,0, 0,2.54
        """;

    /// <summary>
    /// Parsed once at type initialisation; BattHatch's pattern comes last, so a parsed pattern
    /// sharing its name is found first.
    /// </summary>
    public static readonly IReadOnlyList<HatchPattern> Patterns = [.. Pat.Parse(BuiltIn).Patterns, BattHatch.Pattern];

    /// <summary>A pattern by name (case aside): the given ones first, then the built-ins.</summary>
    public static HatchPattern? Find(string? name, IEnumerable<HatchPattern>? extra)
    {
        // A null, empty or all-blank name returns null without searching.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Only the query is trimmed; comparison ignores case, so "  ansi31 " finds ANSI31. A null
        // extra searches the built-ins alone, and the first match wins.
        return (extra ?? []).Concat(Patterns).FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
