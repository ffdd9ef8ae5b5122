using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>What a view shows of an element: the elements it hides (its <c>hide</c>), the layers it hides and the
/// categories its graphics set turns off. Nothing in the model sets an element's own lines or colour in a view, so
/// it has none.</summary>
public sealed class VisibilityGraphics(HashSet<string> hidden, JsonObject? categories, Entity view)
{
    public static VisibilityGraphics Of(IModelView m, Entity view) =>
        new(ViewHiding.Hidden(view), GraphicsSets.Of(m, view)?["categories"] as JsonObject, view);

    public bool Hides(Entity e) =>
        hidden.Contains(e.Id) || !ViewStyles.Shows(view, LineStyles.CategoryOf(e.Class) ?? e.Class) || LineStyles.CategoryOf(e.Class) is { } cat && CategoryGraphics.From(categories?[cat])?.Hidden == true;

    public JsonNode? LinesOf(Entity e) => null;

    public string? ColorOf(Entity e) => null;
}
