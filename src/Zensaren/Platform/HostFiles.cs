namespace Zensaren.Platform;

/// <summary>The files of this machine that a client names for the engine to read.</summary>
public static class HostFiles
{
    /// <summary>The path as the engine reads it: a full path, since the engine's own folder means
    /// nothing to the client that names it.</summary>
    public static string Check(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new CommandException($"„{path}” is not a full path of a file on this machine.");
        return Path.GetFullPath(path);
    }
}
