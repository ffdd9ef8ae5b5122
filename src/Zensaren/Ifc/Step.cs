using System.Globalization;
using System.Text;

namespace Zensaren.Ifc;

/// <summary>The parameters of a STEP file as text: lists, strings (escaped), enumerations, reals and typed values.</summary>
public static class Step
{
    /// <summary>A list of parameters already written, or of numbers.</summary>
    public static string L(params object[] items) => "(" + string.Join(",", items.Select(Text)) + ")";

    public static string L(params string[] items) => "(" + string.Join(",", items) + ")";

    public static string L(IEnumerable<string> items) => "(" + string.Join(",", items) + ")";

    /// <summary>A string, quoted: a quote doubled, a backslash doubled, and every character outside printable
    /// ASCII as \X2\hhhh\X0\ (\X4\ beyond the basic plane); null is $.</summary>
    public static string S(string? s)
    {
        if (s is null) return "$";
        var b = new StringBuilder("'");
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'') b.Append("''");
            else if (c == '\\') b.Append("\\\\");
            else if (c >= 32 && c < 127) b.Append(c);
            else
            {
                int code = char.ConvertToUtf32(s, i);
                if (char.IsSurrogatePair(s, i)) { b.Append($"\\X4\\{code:X8}\\X0\\"); i++; }
                else b.Append($"\\X2\\{code:X4}\\X0\\");
            }
        }
        return b.Append('\'').ToString();
    }

    /// <summary>An enumeration value: .VALUE.</summary>
    public static string E(string value) => "." + value + ".";

    /// <summary>A real: always with its decimal point (1. not 1), to ten decimals.</summary>
    public static string R(double v)
    {
        if (!double.IsFinite(v)) v = 0;
        string s = Math.Round(v, 10).ToString("0.##########", CultureInfo.InvariantCulture);
        if (s == "-0") s = "0";
        return s.Contains('.') ? s : s + ".";
    }

    /// <summary>A typed value, such as IFCLABEL('x').</summary>
    public static string Typed(string type, string value) => $"{type}({value})";

    /// <summary>A real, or $ where there is none.</summary>
    public static string Opt(double? v) => v is { } x ? R(x) : "$";

    private static string Text(object o) => o switch
    {
        string s => s,
        double d => R(d),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => o.ToString() ?? "$",
    };
}
