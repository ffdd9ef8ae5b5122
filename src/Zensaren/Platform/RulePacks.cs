using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Reading the project's rule sections: one banded number of an entry, and a whole section
/// as the project holds it (its <c>rules</c>, by the section's key).</summary>
public static class RulePacks
{
    /// <summary>The number under <paramref name="key"/>, the fallback's where the entry has none or no
    /// number; outside <paramref name="min"/>..<paramref name="max"/> it is refused.</summary>
    public static double Num(JsonObject o, JsonObject fallback, string key, double min, double max, string label)
    {
        var v = Json.Number(o[key]) ?? Json.Number(fallback[key]) ?? throw new CommandException($"{label} ({key}) is missing.");
        if (!(v >= min && v <= max))
            throw new CommandException(string.Create(CultureInfo.InvariantCulture, $"{label} ({key}) must lie between {min} and {max}, not {v}."));
        return v;
    }

    /// <summary>The project's section of that key, checked by its registered section; null where the
    /// project sets none or it cannot be read.</summary>
    public static JsonObject? TrySection(IModelView m, IServices s, string key)
    {
        if (Spatial.Project(m)?.Attrs["rules"]?[key] is not { } given) return null;
        try
        {
            return s.All<IRuleSection>().FirstOrDefault(x => x.Key == key) is { } section ? section.Check(given) : given as JsonObject;
        }
        catch (CommandException) { return null; }
    }
}
