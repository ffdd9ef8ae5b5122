using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>A straight beam split along its axis: each piece takes its stretch between its own ends and
/// is of the beam's type; the bars it holds go to their pieces through the split followers.</summary>
internal sealed class BeamPieces : IPolylinePieces
{
    public bool Handles(Entity e) => e.Class == "IfcBeam" && !PathCurve.Of(e).IsArc;

    public (List<Vec2> Points, double[] Bulges) Line(Entity e) => ([Args.PointOf(e.Attrs["start"]), Args.PointOf(e.Attrs["end"])], [0]);

    public void Piece(IModelView m, Entity e, JsonObject attrs, PolySlice slice, bool newStart, bool newEnd)
    {
        attrs["start"] = Place.Json2(slice.Points[0]);
        attrs["end"] = Place.Json2(slice.Points[^1]);
    }

    public void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces, JsonObject args)
    {
        foreach (var piece in pieces.Where(p => p.Id != e.Id)) ctx.Relate("IfcRelDefinesByType", Place.TypeOf(ctx.Model, e.Id).Id, piece.Id);
    }
}
