using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Sheets (ZensarenSheet): the paper that views are placed on.</summary>
public static class Sheets
{
    /// <summary>A sheet's paper: its width and height in mm, and how far (degrees) it is canted against the views on it.</summary>
    public sealed record Paper(double Width, double Height, double Rotation);

    /// <summary>A sheet's paper as it says (<c>paper</c>: {width, height, rotation}); an A3 landscape sheet where it does not.</summary>
    public static Paper PaperOf(Entity sheet)
    {
        var p = sheet.Attrs["paper"] as JsonObject;
        return new Paper(Json.Number(p?["width"]) ?? 420, Json.Number(p?["height"]) ?? 297, Json.Number(p?["rotation"]) ?? 0);
    }
}
