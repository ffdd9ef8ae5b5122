using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>Openings that pass on through other walls (a window set in a wall with a lining leaf in
/// front of it): an opening lists them under <c>through</c>, and each takes it at the same place.</summary>
public static class ThroughOpenings
{
    /// <summary>The openings another wall hosts that pass through this one, placed along this wall,
    /// with the wall that hosts them.</summary>
    public static IEnumerable<(Openings.Placed, Entity)> Into(IModelView m, Entity wall)
    {
        foreach (var o in m.OfClass("IfcOpeningElement"))
        {
            if (o.Attrs["through"] is not JsonArray ids || !ids.Any(x => (string?)x == wall.Id)) continue;
            if (Openings.WallOf(m, o.Id) is not { } host || host.Id == wall.Id) continue;
            var placed = Openings.Place(m, o);
            var at = Openings.FrameOf(m, host, placed.Along).At(placed.Along, 0, 0);
            yield return (placed with { Along = Openings.AlongOf(wall, new(at.X, at.Y)) }, host);
        }
    }
}
