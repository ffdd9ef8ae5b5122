using System.Text.Json.Nodes;

namespace Zensaren.Drafting;

/// <summary>One layer a build-up tag writes: the layer as the preview hands it to the client.</summary>
public sealed record BuildupEntry(JsonObject Layer);
