/*
 * Turns a table of cells into commands for one registered target. Each heading is matched to a
 * target column by its normalized key or label, then by alias, and may carry a unit in brackets.
 * Each data row becomes cells keyed by column, with one Shared dictionary across all rows, and
 * goes to the target's Steps. All collected steps then run together through TableSteps.Run. The
 * result lists each step's result and the headings that matched no column.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensaren.Platform;

/// <summary>`table.import`: a table's rows as a registered target's rows, each proposing commands,
/// all run through <see cref="TableSteps"/> in one history step. The first row holds the headings,
/// in any language the target's columns know; a heading may carry its unit, "Value [kN/m]".</summary>
public static partial class TableImport
{
    /// <summary>A word as headings and cells are compared: accents, case, spaces and marks aside.</summary>
    public static string Norm(string text)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter and a combining mark, which the
        // next line drops, so "Länge" becomes "lange".
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Only letters and digits are kept, so "Load-Value" and "load value" both become
            // "loadvalue".
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        // The letters no decomposition reaches.
        return sb.ToString().Replace("ß", "ss").Replace("ø", "o").Replace("æ", "ae").Replace("ł", "l");
    }

    public static void Register(IModuleRegistry r) =>
        r.Command("table.import", "Import a table", (ctx, a) =>
        {
            var key = (string?)a["target"];
            var targets = ctx.Services.All<TableTarget>().ToList();
            var target = targets.FirstOrDefault(t => t.Id == key)
                ?? throw new CommandException($"There is no table „{key}”: {string.Join(", ", targets.Select(t => t.Id))}.");
            // Needs the headings row plus at least one data row, and every row must itself be a
            // list.
            if (a["rows"] is not JsonArray { Count: >= 2 } rows || rows.Any(x => x is not JsonArray))
                throw new CommandException("The rows are a list of lists: the headings first, then a row of cells each.");
            var headings = ((JsonArray)rows[0]!).Select(h => h?.ToString() ?? "").ToList();
            var columns = new string?[headings.Count];
            var units = new Dictionary<string, string?>();
            var ignored = new JsonArray();
            for (int i = 0; i < headings.Count; i++)
            {
                var m = HeadingUnit().Match(headings[i]);
                // "Value [kN/m]" gives "Value" and "kN/m". A heading with no trailing bracket
                // keeps its whole text and no unit.
                var (word, unit) = m.Success ? (m.Groups[1].Value, m.Groups[2].Value.Trim()) : (headings[i], null);
                var n = Norm(word);
                // Aliases are tried only when no column's key or label matches.
                var col = target.Columns.FirstOrDefault(c => Norm(c.Key) == n || Norm(c.Label) == n)
                          ?? target.Columns.FirstOrDefault(c => c.Aliases?.Any(x => Norm(x) == n) == true);
                // A second heading for a column already taken is reported as ignored and its cells
                // are dropped. Blank headings are dropped without a report.
                if (col is null || columns.Contains(col.Key)) { if (headings[i].Trim().Length > 0) ignored.Add(headings[i]); continue; }
                columns[i] = col.Key;
                units[col.Key] = unit;
            }
            if (target.Columns.FirstOrDefault(c => c.Required && !columns.Contains(c.Key)) is { } missing)
                throw new CommandException($"The table has no column „{missing.Label}”.");
            var query = new ModelQuery(ctx.Model, ctx.Services);
            var shared = new Dictionary<string, object>();
            var steps = new List<TableStep>();
            for (int r = 1; r < rows.Count; r++)
            {
                var cells = new Dictionary<string, string>();
                var line = (JsonArray)rows[r]!;
                for (int i = 0; i < Math.Min(line.Count, columns.Length); i++)
                    if (columns[i] is { } c) cells[c] = line[i]?.ToString() ?? "";
                // All() is true on no cells, so a row with no mapped cells is skipped as well.
                if (cells.Values.All(string.IsNullOrWhiteSpace)) continue;
                // r + 1 counts the headings as row 1, so the first data row is reported as "Row
                // 2".
                try { steps.AddRange(target.Steps(query, new TableRow(cells, units, shared))); }
                catch (CommandException ex) { throw new CommandException($"Row {r + 1}: {ex.Message}"); }
            }
            if (steps.Count == 0) throw new CommandException("The table has no rows.");
            return new JsonObject { ["target"] = target.Id, ["steps"] = TableSteps.Run(ctx, steps), ["ignored"] = ignored };
        });

    [GeneratedRegex(@"^(.*?)\s*[\[(]([^\])]*)[\])]\s*$")]
    private static partial Regex HeadingUnit();
}
