namespace Zensaren.Drafting;

/// <summary>A text broken into lines: at its own line breaks, and at word ends to fit a width.</summary>
public static class TextWrap
{
    /// <summary>The lines of <paramref name="body"/> at a rough advance of <paramref name="charW"/> a
    /// character; a word longer than the width keeps its own line.</summary>
    public static List<string> Lines(string body, double charW, double? maxW)
    {
        var lines = new List<string>();
        foreach (var para in body.Replace("\r\n", "\n").Split('\n'))
        {
            if (maxW is not { } w) { lines.Add(para); continue; }
            int fit = Math.Max(1, (int)Math.Floor(w / charW));
            var line = "";
            foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > fit) { lines.Add(line); line = word; }
                else line = line.Length > 0 ? line + " " + word : word;
            }
            lines.Add(line);
        }
        return lines;
    }
}
