namespace Zensaren.Platform;

/// <summary>The words a drawing writes of itself (a legend's title, the line roles and types), in the
/// languages a drawing is written in: English, and Romanian.</summary>
public static class DrawingWords
{
    public static readonly string[] Languages = ["en", "ro"];

    private static readonly Dictionary<string, string> English = new()
    {
        ["LINES"] = "Lines", ["LEGEND"] = "Legend",
    };

    private static readonly Dictionary<string, string> Romanian = new()
    {
        ["LINES"] = "Linii", ["LEGEND"] = "Legendă", ["(none on this sheet's views)"] = "(nimic în vederile acestei planșe)",
        ["Cut"] = "Secționat", ["Seen"] = "Văzut", ["Hidden"] = "Ascuns", ["Overhead"] = "Deasupra", ["Beyond"] = "Dincolo",
        ["Membrane"] = "Membrană", ["continuous"] = "continuă", ["dashes"] = "întreruptă", ["dashed"] = "întreruptă",
        ["dotted"] = "punctată", ["dashdot"] = "linie-punct", ["center"] = "ax", ["hidden"] = "ascunsă",
        ["phantom"] = "linie-două puncte", ["border"] = "contur",
    };

    /// <summary>A word in a language (English where none is given); the word itself where the language has none for it.</summary>
    public static string Of(string word, string? lang) =>
        (Known(lang) == "ro" ? Romanian : English).GetValueOrDefault(word) ?? word;

    /// <summary>The language code a drawing is written in, or null for one it is not.</summary>
    public static string? Known(string? lang) =>
        lang?.Trim().ToLowerInvariant() is { Length: >= 2 } l && Languages.FirstOrDefault(x => l == x || l.StartsWith(x + "-")) is { } known ? known : null;
}
