using System.Globalization;
using System.Text;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// Reads and writes hatch pattern libraries in the AutoCAD <c>.pat</c> text format.
/// A pattern starts with a <c>*NAME, description</c> header line, followed by one line per
/// line family (angle, origin x, origin y, delta-x, delta-y, then optional dashes).
/// A <c>;</c> starts a comment that runs to the end of the line.
/// </summary>
public static class Pat
{
    /// <summary>
    /// Parses pattern text. Each malformed line is skipped and reported in the error list
    /// (1-based line number + message); valid lines are still parsed.
    /// </summary>
    public static (List<HatchPattern> Patterns, List<string> Errors) Parse(string text)
    {
        var patterns = new List<HatchPattern>();
        var errors = new List<string>();
        (string Name, string Desc, List<HatchLineFamily> Fams)? current = null;
        void Finish()
        {
            if (current is { } cur)
                patterns.Add(new HatchPattern(cur.Name, cur.Desc, cur.Fams));
        }

        // Splitting on all three line endings keeps line numbers right for files saved with any
        // convention; "\r\n" is listed first so it is not split twice.
        string[] lines = text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
        for (int li = 0; li < lines.Length; li++)
        {
            int lineNo = li + 1;
            // A byte order mark is stripped from the line's start, so a first header is still seen
            // as starting with '*'.
            string line = lines[li].TrimStart('\uFEFF');
            int semi = line.IndexOf(';');
            // Text after the first ';' is dropped before trimming, so a line holding only a
            // comment counts as blank and is skipped.
            string trimmed = (semi >= 0 ? line[..semi] : line).Trim();
            if (trimmed.Length == 0) continue;

            if (trimmed.StartsWith('*'))
            {
                // A new header closes the pattern open so far, so its families are stored before
                // the next one starts.
                Finish();
                string header = trimmed[1..];
                int comma = header.IndexOf(',');
                // Names are upper-cased so later lookups and serialized output agree regardless of
                // input case.
                string name = (comma >= 0 ? header[..comma] : header).Trim().ToUpperInvariant();
                string desc = comma >= 0 ? header[(comma + 1)..].Trim() : "";
                if (name.Length == 0)
                {
                    errors.Add($"line {lineNo}: pattern header without a name");
                    // After a nameless header, current is null, so its family lines are reported
                    // as outside a pattern and skipped.
                    current = null;
                }
                else
                {
                    current = (name, desc, new List<HatchLineFamily>());
                }
                continue;
            }

            if (current is not { } cur) { errors.Add($"line {lineNo}: line family outside of a pattern (missing *NAME header)"); continue; }

            var tokens = trimmed.Split(',').ToList();
            // Only one empty trailing token is removed; an empty token anywhere else still fails
            // as an invalid number.
            if (tokens.Count > 0 && tokens[^1].Trim().Length == 0) tokens.RemoveAt(tokens.Count - 1); // trailing comma
            var nums = new List<double>();
            string? bad = null;
            foreach (string t in tokens)
            {
                // Whitespace inside a token is removed too, so "1 .5" reads as 1.5.
                string s = new string(t.Where(c => !char.IsWhiteSpace(c)).ToArray());
                if (s.Length == 0 || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v)) { bad = t.Trim(); break; }
                nums.Add(v);
            }
            if (bad != null) { errors.Add($"line {lineNo}: invalid number \"{bad}\""); continue; }
            // Five values are required; anything past them becomes the dash list, so "0,0,0,0,1"
            // gives a family with no dashes.
            if (nums.Count < 5) { errors.Add($"line {lineNo}: expected at least 5 values (angle, x, y, delta-x, delta-y), got {nums.Count}"); continue; }
            cur.Fams.Add(new HatchLineFamily(nums[0], new Geometry.Vec2(nums[1], nums[2]), nums[3], nums[4], nums.Skip(5).ToList()));
        }
        Finish();
        return (patterns, errors);
    }

    /// <summary>
    /// "R" gives a text form that parses back to the same double; zero is written as "0" so that -0
    /// does not appear as "-0".
    /// </summary>
    private static string Fmt(double v) => v == 0 ? "0" : v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Serializes each pattern as its header line followed by one line per family.</summary>
    public static string Serialize(IEnumerable<HatchPattern> patterns)
    {
        var sb = new StringBuilder();
        foreach (HatchPattern p in patterns)
        {
            // Line breaks and ';' in a description would split the header or start a comment when
            // parsed back, so they become spaces.
            string desc = System.Text.RegularExpressions.Regex.Replace(p.Description, @"[\r\n;]+", " ").Trim();
            sb.Append(desc.Length > 0 ? $"*{p.Name.ToUpperInvariant()}, {desc}" : $"*{p.Name.ToUpperInvariant()}").Append('\n');
            foreach (HatchLineFamily f in p.Families)
            {
                sb.Append(string.Join(", ", new[] { f.AngleDeg, f.Origin.X, f.Origin.Y, f.DeltaX, f.DeltaY }.Concat(f.Dashes).Select(Fmt))).Append('\n');
            }
        }
        return sb.ToString();
    }
}
