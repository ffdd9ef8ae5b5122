using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Fields an element has by where it stands rather than by what it keeps: its storey's
/// name and level.</summary>
public static class DerivedFields
{
    public static readonly string[] Names = ["storey", "level"];

    /// <summary>The field written out, or null where the element has no such field.</summary>
    public static string? Value(IModelView m, Entity e, string name) =>
        Spatial.StoreyOf(m, e.Id) is not { } storey ? null
        : TagText.Squash(name) switch
        {
            "storey" => storey.Name,
            "level" => Standards.FormatLevel(storey.Num("elevation"), DraftingResources.Book(m)),
            _ => null,
        };
}
