using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Relates an element to another: into the relation of that kind the relating one already has, or a new one.</summary>
internal static class EditRelations
{
    public static void Relate(this IEdit edit, string kind, string relating, string related)
    {
        if (edit.Model.Relations.FirstOrDefault(r => r.Kind == kind && r.Relating == relating) is { } own)
        {
            if (!own.Related.Contains(related)) edit.ReplaceRelation(own with { Related = [.. own.Related, related] });
        }
        else edit.AddRelation(new Relation(edit.NewId(), kind, relating, [related]));
    }
}
