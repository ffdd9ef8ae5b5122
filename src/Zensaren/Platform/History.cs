using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The versions of the model, each with what made it and who.</summary>
public sealed class History
{
    public sealed record Version(string Label, string Author, ModelData Data, DateTimeOffset At);

    private readonly List<Version> _versions = [];

    /// <summary>The name of an author by id, as the room knows it now.</summary>
    public Func<string, string?>? AuthorName { get; set; }

    public void Add(string label, string author, ModelData data) => _versions.Add(new(label, author, data, DateTimeOffset.UtcNow));

    public void Clear(ModelData data)
    {
        _versions.Clear();
        _versions.Add(new("Opened", "me", data, DateTimeOffset.UtcNow));
    }
}
