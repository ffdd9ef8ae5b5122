using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>A section of the project's rules (its <c>rules</c>, by key): what it holds when the project
/// sets nothing, and a given section checked and made whole.</summary>
public interface IRuleSection
{
    string Key { get; }
    string Label { get; }
    JsonObject Default { get; }
    JsonObject Check(JsonNode? section);
}
