using System.Text.Json.Nodes;

namespace Zensaren.Platform.Analysis;

/// <summary>One property a material carries, as its element's <c>params</c> row holds it.</summary>
public sealed record MaterialParam(string Pset, string Name, JsonNode? Value);
