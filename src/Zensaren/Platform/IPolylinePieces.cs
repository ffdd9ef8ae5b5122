using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>An element that can be split and trimmed as an open polyline.</summary>
public interface IPolylinePieces
{
    bool Handles(Entity e);

    /// <summary>The element's line: its points and a bulge per segment.</summary>
    (List<Vec2> Points, double[] Bulges) Line(Entity e);

    /// <summary>Fills a piece's attributes with its slice of the line; <paramref name="newStart"/> and
    /// <paramref name="newEnd"/> tell which of its ends the cut made.</summary>
    void Piece(IModelView m, Entity e, JsonObject attrs, PolySlice slice, bool newStart, bool newEnd);

    /// <summary>Moves what the element hosted and what its ends met onto the pieces.</summary>
    void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces, JsonObject args);
}
