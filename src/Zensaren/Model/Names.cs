namespace Zensaren.Model;

/// <summary>Names that elements of one kind do not share.</summary>
public static class Names
{
    /// <summary>The name if no other holds it, else the name with the first free number: "Name (2)", "Name (3)"…</summary>
    public static string Free(Func<string, bool> taken, string name)
    {
        if (!taken(name)) return name;
        for (int n = 2; ; n++)
            if ($"{name} ({n})" is var next && !taken(next)) return next;
    }
}
