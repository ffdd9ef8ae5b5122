using System.Text.Json.Nodes;

namespace Zensaren.Platform.Documents;

/// <summary>What a document is made from: its id and title, the two-letter sheet type it is issued as, its
/// language, its page ({width, height, margin} in mm), its blocks and the inputs it asks for.</summary>
public sealed record DocTemplate(string Id, string Title, string IsoType, string Lang, JsonNode Page, JsonNode Blocks,
    IReadOnlyList<DocInput> Inputs);
