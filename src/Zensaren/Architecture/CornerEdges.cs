using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>
/// The layer edges of a wall at a corner, seen from the side (+1 left, -1 right) the other wall
/// leaves towards: each band's edge nearer that side and the one farther, as offsets across the
/// section. A layer is pulled back to where it meets the other wall's matching band, so that the
/// layers turn the corner.
/// </summary>
public sealed class CornerEdges(IReadOnlyList<Walls.Band> bands, int side)
{
    public IReadOnlyList<Walls.Band> Bands => bands;
    public int Side => side;

    /// <summary>The band's edge on the corner's side and the one away from it.</summary>
    public (double Near, double Far) EdgesOf(Walls.Band band) => side > 0 ? (band.To, band.From) : (band.From, band.To);

    /// <summary>The section's face on the corner's side and the outer one.</summary>
    (double Inner, double Outer) Faces => side > 0 ? (bands.Max(b => b.To), bands.Min(b => b.From)) : (bands.Min(b => b.From), bands.Max(b => b.To));

    /// <summary>The bands from the outer face in.</summary>
    List<Walls.Band> FromOuter => [.. side > 0 ? bands.OrderBy(b => b.From) : bands.OrderByDescending(b => b.To)];

    /// <summary>Where the band's two edges stop along the wall, from the offsets the run gives.</summary>
    public Pulled Pullback(Walls.Band band, Func<double, bool, double> run, int towards)
    {
        var (near, far) = EdgesOf(band);
        return new Pulled(this, run(near, true), run(far, false), towards);
    }

    /// <summary>The offset across this wall at which the edge (at value) of the joining wall's band
    /// stops. On a mitre it lies as far across this section from its inner face as the edge lies
    /// across the joining one; else at the band as many from the outer face as the joining band (the
    /// whole section where the two have not as many bands): at its outer edge when the joining wall
    /// runs through, at its inner one when it stops.</summary>
    public double Turn(CornerEdges joining, Walls.Band band, double value, bool? through)
    {
        var (inner, outer) = Faces;
        var (jInner, jOuter) = joining.Faces;
        if (through is null) return inner + (value - jInner) / (jOuter - jInner) * (outer - inner);
        List<Walls.Band> mine = FromOuter, theirs = joining.FromOuter;
        var (near, far) = mine.Count == theirs.Count ? EdgesOf(mine[theirs.IndexOf(band)]) : (inner, outer);
        return through.Value ? far : near;
    }

    /// <summary>A band's edges pulled back: how far each runs past the corner point.</summary>
    public sealed record Pulled(CornerEdges Edges, double Near, double Far, int Towards)
    {
        /// <summary>The setbacks of the band's From and To edges.</summary>
        public (double, double) Setbacks() => Edges.Side > 0 ? (Far, Near) : (Near, Far);
    }
}
