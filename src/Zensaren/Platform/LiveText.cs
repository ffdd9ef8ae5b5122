using System.Text;

namespace Zensaren.Platform;

/// <summary>A text with live fields: each {…} is replaced by what it reads — a field's value, or a
/// formula over fields ({GrossArea * 2}).</summary>
public static class LiveText
{
    /// <summary>The text with its fields filled; a field that does not read writes "?" and its
    /// sentence goes to <paramref name="errors"/>.</summary>
    public static string Formulas(string text, Func<string, XValue> read, List<string> errors)
    {
        var sb = new StringBuilder();
        int at = 0;
        for (int open; (open = text.IndexOf('{', at)) >= 0;)
        {
            int close = text.IndexOf('}', open + 1);
            if (close < 0) break;
            sb.Append(text, at, open - at);
            string field = text[(open + 1)..close].Trim();
            var (value, error) = Expr.TryEvalValue(field, n => read(n));
            // A field that is only a name, spaces and all ({Fire rating}), reads as that name.
            if (error != null && field.Length > 0 && field.IndexOfAny(Operators) < 0) (value, error) = (read(field), null);
            if (error != null) errors.Add($"{{{field}}}: {error}");
            sb.Append(value is { } v ? v.AsText : "?");
            at = close + 1;
        }
        return sb.Append(text, at, text.Length - at).ToString();
    }

    private static readonly char[] Operators = ['+', '*', '/', '^', '(', ')', '&', '<', '>', '=', '"', ','];
}
