namespace Zensaren.Platform;

/// <summary>The one switch that refuses network use: where the user has turned it off
/// (ZENSAREN_OFFLINE=1), nothing of the engine goes out to another machine.</summary>
public static class KaviLocale
{
    public static bool NetworkRefused { get; set; } = Environment.GetEnvironmentVariable("ZENSAREN_OFFLINE") is "1" or "true";

    public const string Refused = "Network use is turned off on this computer.";

    /// <summary>Throws when network use is off; called before anything goes out.</summary>
    public static void RefuseNetwork()
    {
        if (NetworkRefused) throw new CommandException(Refused);
    }
}
