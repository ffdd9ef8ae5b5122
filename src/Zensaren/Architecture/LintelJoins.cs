using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Lintels where they meet: a lintel running into another one (two openings close together)
/// is cut by the one it runs into.</summary>
public static class LintelJoins
{
    /// <summary>One piece of a lintel: its lintel, its number, and its box.</summary>
    public sealed record LintelPiece(Lintel Lintel, int Piece, Func<Solid?> Box);

    public sealed record Item(LintelPiece Piece, List<Solid> CutBy);

    public static List<Item> Resolve(Entity wall, IReadOnlyList<LintelPiece> pieces, IModelView m, IServices? services, out List<string> problems)
    {
        problems = [];
        var items = new List<Item>();
        for (int i = 0; i < pieces.Count; i++)
        {
            var box = pieces[i].Box();
            var cutBy = new List<Solid>();
            // An earlier lintel whose box overlaps this one keeps its place; this one gives way.
            for (int k = 0; k < i; k++)
                if (box is not null && pieces[k].Box() is { } other && Overlap(box, other)) cutBy.Add(other);
            items.Add(new Item(pieces[i], cutBy));
        }
        return items;
    }

    private static bool Overlap(Solid a, Solid b) =>
        Measure.Bounds(a) is { } x && Measure.Bounds(b) is { } y &&
        x.Low.X < y.High.X - 1e-9 && y.Low.X < x.High.X - 1e-9 && x.Low.Y < y.High.Y - 1e-9 && y.Low.Y < x.High.Y - 1e-9 && x.Low.Z < y.High.Z - 1e-9 && y.Low.Z < x.High.Z - 1e-9;
}
