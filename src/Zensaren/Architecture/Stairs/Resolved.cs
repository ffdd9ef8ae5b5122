using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>A stair as built, in its own plan: its flights, width, tread and riser, and its foot (the middle
/// of the first riser, the way up, the way across and the width there).</summary>
public sealed record Resolved(StairSpec Spec, IReadOnlyList<Flight> Flights, double Width, double Tread, double RiserHeight, int Risers)
{
    public IReadOnlyList<(IReadOnlyList<Vec2> Outline, double Z)> Winders { get; init; } = [];
    public StairArc? Arc { get; init; }

    public double WidthOf(Flight f) => Width;

    public (Vec2 Start, Vec2 Up, Vec2 Across, double Width) Foot =>
        (Flights[0].Start, Flights[0].Dir, Flights[0].Left, WidthOf(Flights[0]));

    /// <summary>The flight's outline: its sides from the first riser to the last tread's end.</summary>
    public Vec2[] Outline(Flight f)
    {
        double len = f.Risers * Tread, hw = WidthOf(f) / 2;
        return [f.Start - f.Left * hw, f.Start + f.Dir * len - f.Left * hw, f.Start + f.Dir * len + f.Left * hw, f.Start + f.Left * hw];
    }
}
