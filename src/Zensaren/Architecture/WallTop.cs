using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>What stands in the way of a wall's top: a wall attached to roofs that are no longer there.</summary>
public static class WallTop
{
    public static string? Problem(IModelView m, Entity wall)
    {
        if (wall.Str("roofTop") != "attach" || wall.Attrs["roofIds"] is not JsonArray ids || ids.Count == 0) return null;
        var gone = ids.Select(x => (string?)x).Where(id => id is null || m.Get(id) is not { Class: "IfcRoof" }).ToList();
        return gone.Count == 0 ? null : gone.Count == ids.Count
            ? "The roofs the wall is attached to are gone: it reaches every roof instead."
            : "Some roofs the wall is attached to are gone.";
    }
}
