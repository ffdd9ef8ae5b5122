using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The project's drafting resources: its drafting book (the project's <c>drafting</c>) and
/// its own hatch patterns (the project's <c>hatchPatterns</c>, as .pat text).</summary>
public static class DraftingResources
{
    public static StyleBook Book(IModelView m) => Standards.Read(Spatial.Project(m)?.Attrs["drafting"]);

    public static IReadOnlyList<HatchPattern> Patterns(IModelView m) =>
        Spatial.Project(m)?.Str("hatchPatterns") is { Length: > 0 } text ? Pat.Parse(text).Patterns : [];
}
