using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>The studio's module: its elements are ordinary elements carrying a modelling
/// <c>operation</c>; what it gives the engine is the paper fill of their cuts.</summary>
public sealed class StudioModule : IZensarenModule
{
    public string Id => "studio";
    public string Name => "Studio";

    public void Register(IModuleRegistry r) => r.Service<ICutFill>(new StudioCutFill());

    /// <summary>Whether the element takes away from what it meets (its operation is a void) rather than adding to it.</summary>
    public static bool IsVoid(Entity element) => element.Str("operation") is "void";
}
