using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>What one import's recognizers share: the services, the elements they made, the footprints of those,
/// the notes for the user, the types made so far by their keys, and which types are new.</summary>
public sealed class RecognitionContext(IServices services)
{
    public IServices Services { get; } = services;
    public ICollection<string> Made { get; } = new List<string>();
    public IDictionary<string, IReadOnlyList<Vec2>> Footprints { get; } = new Dictionary<string, IReadOnlyList<Vec2>>();
    public IList<string> Notes { get; } = new List<string>();
    public IDictionary<string, string> TypeIds { get; } = new Dictionary<string, string>();
    public ICollection<string> CreatedTypes { get; } = new List<string>();

    /// <summary>Notes an element the import leaves out, and why.</summary>
    public void Skip(string reason) => Notes.Add("Not imported: " + reason + ".");
}
