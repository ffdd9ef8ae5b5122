using System.Text.Json.Nodes;

namespace Zensaren.Protocol;

/// <summary>The answer to one request: its id, and either a result or an error's message.</summary>
public sealed record Reply(JsonNode? Id, JsonNode? Result, string? Error = null);
