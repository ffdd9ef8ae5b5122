using System.Text;

namespace Zensaren.Drawing.Export;

/// <summary>Comma-, semicolon- or tab-separated text read into rows of cells: the separator is the
/// one that most often stands outside quotes in the first lines; quoted cells may hold separators,
/// doubled quotes and line breaks.</summary>
public static class CsvText
{
    /// <summary>The rows of the text, each a list of its cells, unquoted.</summary>
    public static List<List<string>> Read(string text)
    {
        char sep = Separator(text);
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == sep) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = [];
            }
            else cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>The separator most used outside quotes over the first twenty lines: a semicolon, a
    /// tab or a comma (the comma when none is found).</summary>
    private static char Separator(string text)
    {
        var counts = new Dictionary<char, int> { [';'] = 0, ['\t'] = 0, [','] = 0 };
        bool quoted = false;
        int lines = 0;
        foreach (char c in text)
        {
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '\n' && ++lines >= 20) break;
            else if (!quoted && counts.ContainsKey(c)) counts[c]++;
        }
        return counts.OrderByDescending(kv => kv.Value).First() is { Value: > 0 } best ? best.Key : ',';
    }
}
