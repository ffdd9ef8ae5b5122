using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>Circles drawn as chords.</summary>
public static class Chords
{
    /// <summary>A circle of 24 chords about the centre.</summary>
    public static IEnumerable<Vec2> Ring(Vec2 centre, double r) => Zensaren.Platform.ViewMark.Circle(centre, r);
}
