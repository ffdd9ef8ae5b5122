using System.Globalization;
using System.Text.Json.Nodes;

namespace Zensaren.Drawing;

/// <summary>CSS hex colours (#rgb, #rrggbb, #rrggbbaa).</summary>
public static class HexColor
{
    /// <summary>A colour read from JSON, in its #rrggbb (or #rrggbbaa, when alpha is allowed) form,
    /// or the fallback.</summary>
    public static string? Read(JsonNode? v, string? fallback, bool alpha)
    {
        if (v is not JsonValue j || !j.TryGetValue(out string? s)) return fallback;
        s = s.Trim().ToLowerInvariant();
        if (!s.StartsWith('#') || !s[1..].All(Uri.IsHexDigit)) return fallback;
        return s.Length switch
        {
            4 => "#" + string.Concat(s[1..].Select(c => $"{c}{c}")),
            7 => s,
            9 when alpha => s,
            _ => fallback,
        };
    }

    /// <summary>The colour mixed toward white by t (0 keeps it, 1 is white).</summary>
    public static string Mix(string css, double t)
    {
        var (r, g, b) = Unit(css, (0, 0, 0));
        int C(double x) => (int)Math.Round((x + (1 - x) * Math.Clamp(t, 0, 1)) * 255);
        return $"#{C(r):x2}{C(g):x2}{C(b):x2}";
    }

    /// <summary>The channels from 0 to 1.</summary>
    public static (double R, double G, double B) Unit(string? css, (double, double, double) fallback)
    {
        string? s = Read(css is null ? null : JsonValue.Create(css), null, true);
        if (s is null) return fallback;
        double H(int i) => int.Parse(s.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
        return (H(1), H(3), H(5));
    }

    /// <summary>The colour's opacity from 0 to 1: its #rrggbbaa alpha, else 1.</summary>
    public static double Alpha(string? css) =>
        Read(css is null ? null : JsonValue.Create(css), null, true) is { Length: 9 } s
            ? int.Parse(s.AsSpan(7, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0 : 1;
}
