namespace Zensaren.Drawing.Documents;

/// <summary>Approximate advances of the Times faces, in em, by character class: used only to place anchored
/// text, as Helvetica's are.</summary>
public static class TimesMetrics
{
    public static double Advance(string s, bool bold)
    {
        double w = 0;
        foreach (var c in s)
            w += c switch
            {
                ' ' => 0.25,
                'I' or 'i' or 'j' or 'l' or ',' or '.' or ':' or ';' or '|' or '!' or 'f' or 't' => 0.278,
                'r' or 's' => 0.389,
                'm' or 'M' => 0.778,
                'w' or 'W' => 0.722,
                >= '0' and <= '9' => 0.5,
                '-' or '−' => 0.333,
                >= 'A' and <= 'Z' => 0.667,
                _ => 0.444,
            };
        return w * (bold ? 1.05 : 1);
    }
}
