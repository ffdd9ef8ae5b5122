using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>A picture laid on the drawing over four corners, with its opacity.</summary>
public sealed record PenImage(string Src, Vec2[] Corners, double Opacity);
