namespace Zensaren.Platform;

/// <summary>A request that cannot be done as asked; its message goes back to the caller as the reply's error.</summary>
public sealed class CommandException(string message) : Exception(message);
