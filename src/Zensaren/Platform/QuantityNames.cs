namespace Zensaren.Platform;

/// <summary>A quantity named without its Net or Gross: "Area" finds NetArea, else GrossArea.</summary>
public static class QuantityNames
{
    /// <summary>The quantity the name stands for, by its squashed name, and its value; null where none does.</summary>
    public static (string Name, double? Value)? Resolve(string name, Func<string, double?> get)
    {
        string key = TagText.Squash(name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name);
        foreach (string k in new[] { key, "net" + key, "gross" + key })
            if (get(k) is { } v) return (k, v);
        return null;
    }
}
