using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The studio's material fill of a cut: a presentation hook, not a rule — the view asks it
/// only what each cut's paper is, so painting the cut masses and leaving the document
/// untouched stays the view's place. Every accepted cut is painted with the page's own
/// colour, erasing what sits behind it: the cut is shown down to the backing, not drawn
/// solid.
///
/// An element without an operation, or a void element, has no paper: it is offered
/// <c>null</c> and left unpainted.
/// </summary>
internal sealed class StudioCutFill : ICutFill
{
    /// <summary>The white of the paper — the studio's material.</summary>
    public const string Paper = "#ffffff";

    /// <summary>
    /// Both conditions yield null rather than Paper: a cut needs an operation string and must not
    /// be a void element. Only then does it get the page white that erases what lies behind it.
    /// </summary>
    public string FillOf(IModelView model, Entity element) =>
        element.Str("operation") == null || StudioModule.IsVoid(element) ? null : Paper;
}
