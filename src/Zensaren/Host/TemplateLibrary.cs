namespace Zensaren.Host;

/// <summary>The user's project templates, in the user folder's templates.</summary>
public sealed class TemplateLibrary(string dir)
{
    public string Dir { get; } = dir;
}
