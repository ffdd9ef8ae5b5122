namespace Zensaren.Protocol;

/// <summary>Who a request acts for: the author its changes are kept under, the role that decides
/// what it may do, and the connection that holds its open work step. Every caller but this
/// machine's own window is remote, so events meant for the window never reach a site.</summary>
public sealed record Caller(string Author, string Role)
{
    /// <summary>The window and the engine's own tools on this machine: the host, "me".</summary>
    public static readonly Caller Local = new("me", "owner") { Remote = false };

    /// <summary>What holds an open work step for this caller.</summary>
    public object? Connection { get; init; }

    /// <summary>Whether the caller reached the engine from a site rather than this machine.</summary>
    public bool Remote { get; init; } = true;

    /// <summary>Whether the role lets the caller change the model.</summary>
    public bool MayEdit => Role is "owner" or "editor";
}
