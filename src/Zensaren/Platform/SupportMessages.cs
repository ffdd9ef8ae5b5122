using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>The request for the answers the feedback server holds for the person's reports.</summary>
public static class SupportMessages
{
    public static (string Path, JsonObject Body) Request(JsonObject p)
    {
        var numbers = (p["reports"] as JsonArray ?? [])
            .Select(n => Model.Json.Number(n)).OfType<double>().Where(n => n > 0 && n == Math.Floor(n)).Distinct().ToList();
        return ("messages", new JsonObject { ["reports"] = new JsonArray(numbers.Select(n => (JsonNode?)(long)n).ToArray()) });
    }
}
