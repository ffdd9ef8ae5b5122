using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A source of parts a user's schedule can list: its key and label, the fields its parts carry, the
/// parts of an element, and the parts that stand loose, each with the element it belongs to.</summary>
public interface IPartSource
{
    string Source { get; }
    string Label { get; }
    IReadOnlyList<(string Key, string Heading)> Fields { get; }
    IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity element);
    IEnumerable<(Entity Element, ElementPart Part)> LooseParts(IQueryContext q);
}
