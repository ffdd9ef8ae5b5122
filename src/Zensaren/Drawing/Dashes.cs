namespace Zensaren.Drawing;

/// <summary>Line types as dashes in paper mm: dash, gap, dash, ...; null for a solid line.</summary>
public static class Dashes
{
    /// <summary>The dashes of a line type: the standard's own types first, then the built-in catalogue.</summary>
    public static double[]? Of(string? lineType, IReadOnlyList<LineTypeDef>? user = null)
    {
        if (string.IsNullOrEmpty(lineType)) return null;
        if (user?.FirstOrDefault(l => string.Equals(l.Name, lineType, StringComparison.OrdinalIgnoreCase)) is { } own) return own.Dashes;
        return LineStyles.DashOf(lineType);
    }
}
