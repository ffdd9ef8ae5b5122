using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>A picture laid on the drawing over four corners (top left, top right, bottom right, bottom left),
/// with its opacity, and its file's bytes when the drawing carries them.</summary>
public sealed record PenImage(string Src, Vec2[] Corners, double Opacity, byte[]? Data = null)
{
    /// <summary>The picture's name, by which an export asks for its bytes.</summary>
    public string ImageId => Src;
}
