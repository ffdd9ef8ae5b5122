using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A sheet's paper seen as a view: what is drawn on it is in paper millimetres, and the views
/// placed on it are its placements.</summary>
public static class PaperViews
{
    public const string SheetClass = "ZensarenSheet";

    /// <summary>Whether the element is a sheet's paper.</summary>
    public static bool Is(Entity e) => e.Class == SheetClass;
}
