using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>A schedule that ships with a module, ready to add: its key, label, group and fields.</summary>
public sealed record ShippedScheduleTemplate(string Key, string Label, string? Group, JsonObject Fields)
{
    public static ShippedScheduleTemplate Of(string key, string label, string? group, string fieldsJson) =>
        new(key, label, group, JsonNode.Parse(fieldsJson) as JsonObject ?? throw new ArgumentException("A template's fields are a JSON object."));
}
