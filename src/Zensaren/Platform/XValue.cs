using System.Globalization;

namespace Zensaren.Platform;

/// <summary>A formula's value: a number, a text or a truth (which is also the number 1 or 0). A text stays a text even where it reads
/// as a number ("12"), so a result says which it is; a stored or imported text is read with
/// <see cref="Read"/>, which takes a number where the text is one.</summary>
public readonly record struct XValue
{
    private readonly string? _text;
    private readonly bool? _truth;

    /// <summary>The number (a truth counts 1 or 0), or null for a text.</summary>
    public double? Number { get; }

    private XValue(double? number, string? text, bool? truth) { Number = number; _text = text; _truth = truth; }

    public static XValue Of(double d) => new(d, null, null);
    public static XValue Of(bool b) => new(b ? 1 : 0, null, b);
    public static XValue Of(string s) => new(null, s, null);

    /// <summary>A stored text: a number where it reads as one (invariant, "2.5"), else the text.</summary>
    public static XValue Read(string s) => TryNumber(s, out double d) ? Of(d) : Of(s);

    public bool IsText => _text is not null;

    /// <summary>A text that reads as a number.</summary>
    public bool IsNumericText => _text is not null && TryNumber(_text, out _);

    /// <summary>The text of a text, else the value written out.</summary>
    public string Text => AsText;

    /// <summary>The value written out: a number without trailing zeros, a truth as true or false.</summary>
    public string AsText => _text ?? (_truth is { } b ? (b ? "true" : "false")
        : Number?.ToString("0.#########", CultureInfo.InvariantCulture) ?? "");

    /// <summary>As a condition: a truth as it is, a number other than 0, a text that is not empty.</summary>
    public bool Truth => _truth ?? (Number is { } n ? n != 0 : !string.IsNullOrEmpty(_text));

    /// <summary>The number arithmetic reads: the number, or a text that reads as a number.</summary>
    public double? Numeric => Number ?? (TryNumber(_text, out double d) ? d : null);

    private static bool TryNumber(string? s, out double d) =>
        double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d);
}
