using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>One body a view draws: its solid, the element and class it belongs to, its part's key and
/// material; whether a plan cuts it though its class draws as a symbol, whether it draws as a
/// silhouette instead, and whether its surface is smooth (its soft edges are not drawn).</summary>
public sealed record DrawPart(Solid Solid, string Element, string Class, string Key, string? Material,
    bool CutInPlan = false, bool BySilhouette = false, bool Smooth = false);
