using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>One command that a conversion or an import proposes: its name, its arguments, and the
/// line that describes it to the user.</summary>
public sealed record TableStep(string Command, JsonObject Args, string Label);
