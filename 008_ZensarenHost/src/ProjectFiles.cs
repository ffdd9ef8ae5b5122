namespace Zensaren.Host;

/// <summary>How the engine opens and saves project files, and the notes of the last open.</summary>
public sealed class ProjectFiles
{
    public List<string> LastNotes { get; set; } = [];
}
