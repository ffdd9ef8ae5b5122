using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>The project's drafting book, as documents read it (the project's "drafting" attribute, else the
/// defaults). A private stand-in, in the documents' namespace, for the platform's DraftingResources until that
/// one is in the build.</summary>
internal static class DraftingResources
{
    public static StyleBook Book(IModelView m) => Standards.Read(Spatial.Project(m)?.Attrs["drafting"]);
}
