using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Host;

/// <summary>Sharing the session with people on other machines. The host, "me", is always in the room.</summary>
public sealed class Sharing(EngineHub hub)
{
    /// <summary>The person at this machine.</summary>
    public Participant Host { get; } = new("me", Environment.UserName, "#1971c2", "owner");

    /// <summary>Whether the session is shared now.</summary>
    public bool Active { get; private set; }

    /// <summary>A share.* call.</summary>
    public JsonObject Handle(string method, JsonObject p) =>
        throw new CommandException($"Unknown call „{method}”.");
}
