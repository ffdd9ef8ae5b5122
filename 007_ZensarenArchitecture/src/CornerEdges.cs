using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>
/// The layer edges of a wall at a corner, seen from the side (+1 left, -1 right) the other wall
/// leaves towards: each band's edge nearer that side and the one farther, as offsets across the
/// section. A layer is pulled back to where the other wall's matching edge crosses it, then turned
/// round the corner to the point it reaches.
/// </summary>
public sealed class CornerEdges(IReadOnlyList<Walls.Band> bands, int side)
{
    public IReadOnlyList<Walls.Band> Bands => bands;
    public int Side => side;

    /// <summary>The band's edge on the corner's side and the one away from it.</summary>
    public (double Near, double Far) EdgesOf(Walls.Band band) => side > 0 ? (band.To, band.From) : (band.From, band.To);

    /// <summary>Where the band's two edges stop along the wall, from the offsets the run gives.</summary>
    public Pulled Pullback(Walls.Band band, Func<double, bool, double> run, int towards)
    {
        var (near, far) = EdgesOf(band);
        return new Pulled(this, run(near, true), run(far, false), towards);
    }

    /// <summary>A band's edge turned: its offset across, measured from the corner side.</summary>
    public double Turn(Walls.Band band, double value, bool facing, bool? through) =>
        through == false ? value : facing ? EdgesOf(band).Near * side + value : EdgesOf(band).Far * side + value;

    /// <summary>A band's edges pulled back: how far each runs past the corner point.</summary>
    public sealed record Pulled(CornerEdges Edges, double Near, double Far, int Towards)
    {
        /// <summary>The setbacks of the band's From and To edges, where the points the turn reaches
        /// lie no farther out than the edges' own runs.</summary>
        public (double, double) TurnBlocked(Walls.Band band, Func<double, bool, Vec2> reach)
        {
            var n = reach(Near, true);
            var f = reach(Far, false);
            double near = Math.Min(Near, n.Length), far = Math.Min(Far, f.Length);
            return Edges.Side > 0 ? (far, near) : (near, far);
        }
    }
}
