namespace Zensaren.Host;

/// The engine's start.
public static class Program
{
    public static int Main(string[] args)
    {
        Console.Error.WriteLine("[engine] The engine's start is not joined yet.");
        return 1;
    }
}
