using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>Circles drawn as chords.</summary>
public static class Chords
{
    /// <summary>A circle of 24 chords about the centre.</summary>
    public static IEnumerable<Vec2> Ring(Vec2 centre, double r) =>
        Enumerable.Range(0, 24).Select(k => centre + new Vec2(Math.Cos(2 * Math.PI * k / 24), Math.Sin(2 * Math.PI * k / 24)) * r);
}
