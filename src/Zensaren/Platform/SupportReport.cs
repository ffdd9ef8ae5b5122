using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>A report for the feedback server: what the person wrote, and what they run it on.</summary>
public static class SupportReport
{
    public const int MaxText = 20000;

    public static JsonObject Body(JsonObject p, string version, string client, string system)
    {
        string text = ((string?)p["text"])?.Trim() ?? "";
        if (text.Length == 0) throw new CommandException("The report is empty: say what happened.");
        return new JsonObject
        {
            ["kind"] = (string?)p["kind"] ?? "problem",
            ["text"] = text.Length <= MaxText ? text : text[..MaxText],
            ["email"] = ((string?)p["email"])?.Trim() is { Length: > 0 } email ? email : null,
            ["version"] = version, ["client"] = client, ["system"] = system,
        };
    }
}
