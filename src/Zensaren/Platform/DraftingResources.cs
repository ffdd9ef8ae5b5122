using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The project's own drafting resources, as the standards library stores them on its
/// IfcProject: the drafting book under "drafting", and its hatch patterns as .pat text under
/// "hatchPatterns".</summary>
public static class DraftingResources
{
    /// <summary>The project's drafting book; a project without one reads the defaults.</summary>
    public static StyleBook Book(IModelView m) => Standards.Read(Spatial.Project(m)?.Attrs["drafting"]);

    /// <summary>The project's own hatch patterns (the built-in ones are not among them).</summary>
    public static IReadOnlyList<HatchPattern> Patterns(IModelView m) =>
        Spatial.Project(m)?.Str("hatchPatterns") is { Length: > 0 } text ? Pat.Parse(text).Patterns : [];
}
