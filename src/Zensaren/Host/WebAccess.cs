namespace Zensaren.Host;

/// <summary>What a web origin may do here: whether it is paired, may edit, is
/// remembered, and the name it goes by.</summary>
public sealed class WebAccess
{
    public WebAccess(string origin)
    {
        Origin = origin;
    }

    public string Origin { get; }
    public bool Paired { get; internal set; }
    public bool Edit { get; internal set; }
    public bool Remembered { get; internal set; }
    public string? Name { get; internal set; }
}
