using System.Globalization;
using System.Text;

namespace Zensaren.Drawing.Import;

/// <summary>Reads and writes <c>.lin</c> line-type libraries, AutoCAD's own format:
/// <c>*NAME, description</c> then <c>A,</c> with the elements of the pattern, positive for penned
/// (a dash) and negative for a gap, in whatever units the drawing uses. Since Zensaren keeps
/// millimetres, every element is multiplied by a conversion on the way in, and line types are
/// written back in millimetres.</summary>
public static class LinFile
{
    /// <summary>The shortest dash kept: a zero-length dot in the .lin becomes a dash this long, in
    /// millimetres.</summary>
    public const double Dot = 0.1;

    /// <summary>Parses a .lin text and converts its <c>A,</c> lists to millimetres.</summary>
    /// <remarks>Each <c>*NAME</c> line takes the next <c>A,</c> line as its pattern. A pattern with
    /// no usable dash and gap is left out and its name added to <paramref name="skipped"/>. Shape
    /// or text elements in brackets mark the line type as complex.</remarks>
    public static List<Read> Parse(string text, double mmPerUnit, List<string>? skipped = null)
    {
        var result = new List<Read>();
        string? name = null;
        string? description = null;
        // Stripping carriage returns lets CRLF and LF files split the same way.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";;", StringComparison.Ordinal)) continue;
            if (line.StartsWith('*'))
            {
                var comma = line.IndexOf(',');
                name = (comma > 0 ? line[1..comma] : line[1..]).Trim();
                description = comma > 0 ? line[(comma + 1)..].Trim() : null;
                if (description?.Length == 0) description = null;
                continue;
            }
            // An A line only counts after a *NAME line, and name is reset afterwards, so a second
            // A line for the same name is ignored.
            if (name != null && line.StartsWith("A", StringComparison.OrdinalIgnoreCase))
            {
                var complex = false;
                var nums = new List<double>();
                var rest = line[1..].TrimStart().TrimStart(',');
                var tokens = new List<string>();
                var depth = 0;
                var sb = new StringBuilder();
                // Commas inside brackets belong to a shape or text element and must not split
                // tokens.
                foreach (var c in rest)
                {
                    if (c == '[') depth++;
                    if (c == ']') depth--;
                    if (c == ',' && depth == 0) { tokens.Add(sb.ToString().Trim()); sb.Clear(); }
                    else sb.Append(c);
                }
                if (sb.Length > 0) tokens.Add(sb.ToString().Trim());
                foreach (var tok in tokens)
                {
                    // Complex elements are flagged but contribute no length to the pattern.
                    if (tok.StartsWith('[')) complex = true;        // shape or text element
                    else if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        nums.Add(v * mmPerUnit);
                }
                var dashes = Dashes(nums);
                if (dashes == null) skipped?.Add(name);
                else result.Add(new Read(name, description, dashes, complex));
                name = null;
            }
        }
        return result;
    }

    /// <summary>Turns one pattern into what the CV stores: alternating dash and gap lengths in
    /// millimetres, starting with a dash, every dash at least <see cref="Dot"/>. Same-signed
    /// neighbours are added together. Returns null when the pattern has no dash and gap to
    /// alternate.</summary>
    public static double[]? Dashes(IReadOnlyList<double> values)
    {
        var runs = new List<(bool On, double Len)>();
        foreach (var v in values)
        {
            // Zero counts as penned, so a dot becomes a dash of Dot millimetres.
            var on = v >= 0;
            var len = on ? Math.Max(v, Dot) : -v;
            if (len <= 0) continue;
            if (runs.Count > 0 && runs[^1].On == on) runs[^1] = (on, runs[^1].Len + len);
            else runs.Add((on, len));
        }
        if (runs.Count < 2 || runs.All(r => r.On) || runs.All(r => !r.On)) return null;
        // A pattern starts with a dash: the reader turns the array into a cycle of alternating
        // dash and gap, starting with the first and closing with the last.
        if (!runs[0].On) { var first = runs[0]; runs.RemoveAt(0);
            if (!runs[^1].On) runs[^1] = (false, runs[^1].Len + first.Len);
            else runs.Add(first); }
        // A trailing dash joins the leading dash, since the cycle wraps from last to first.
        if (runs[^1].On) { runs[0] = (true, runs[0].Len + runs[^1].Len); runs.RemoveAt(runs.Count - 1); }
        if (runs.Count < 2) return null;
        // Each length is capped at 99.9 mm and rounded to four decimals.
        return runs.Select(r => Math.Round(Math.Min(r.Len, 99.9), 4)).ToArray();
    }

    /// <summary>Writes a set of Zensaren line types back to .lin, in millimetres.</summary>
    public static string Write(IEnumerable<(string Name, string? Description, double[] Dashes)> types)
    {
        var sb = new StringBuilder();
        sb.AppendLine(";; Line types written by Zensaren (mm)");
        foreach (var (name, desc, dashes) in types)
        {
            sb.Append('*').Append(name).Append(',').AppendLine(desc ?? name);
            // Even positions are dashes and are written positive; odd positions are gaps and are
            // written negative, matching the A line convention.
            sb.Append("A,").AppendLine(string.Join(",", dashes.Select((d, i) => (i % 2 == 0 ? d : -d)
                .ToString("0.####", CultureInfo.InvariantCulture))));
        }
        return sb.ToString();
    }

    /// <summary>One line type read from a .lin, in millimetres.</summary>
    public sealed record Read(string Name, string? Description, double[] Dashes, bool Complex);
}
