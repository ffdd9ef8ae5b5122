using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The project's choice of symbol for each kind of mark (its IfcProject's "symbolSlots":
/// slot → the id of a ZensarenSymbol), and symbols drawn into a mark: each symbol's "def" holds its
/// strokes ("paths": [{points, closed}]) in paper mm, its insertion point at the origin, up along y.</summary>
public static class SymbolSlots
{
    public const string SymbolClass = "ZensarenSymbol";

    public static readonly string[] Slots = ["northArrow", "sectionHead", "elevationHead", "levelHead"];

    public static bool Known(string slot) => Slots.Contains(slot);

    /// <summary>The symbol the project chose for the slot, or null for the built-in mark.</summary>
    public static string? SymbolFor(IModelView m, string slot, Entity element) =>
        Spatial.Project(m)?.Attrs["symbolSlots"]?[slot] is JsonValue v && v.TryGetValue(out string? id)
        && m.Get(id) is { Class: SymbolClass } ? id : null;

    /// <summary>Draws the symbol at a point, its up turned along dir, mirrored where asked, scaled.</summary>
    public static void Draw(ViewContext c, ViewMark mark, string symbol, Vec2 at, Vec2 dir, bool mirror, double scale,
        string layer, string color, Func<string, (bool, string?)> tokens)
    {
        if (c.Model.Get(symbol)?.Attrs["def"]?["paths"] is not JsonArray paths) return;
        Vec2 up = dir.Normalized(), right = new(up.Y, -up.X);
        if (mirror) right = -right;
        double k = scale * c.Mm;
        foreach (var path in paths.OfType<JsonObject>())
        {
            var pts = (path["points"] as JsonArray ?? []).OfType<JsonArray>()
                .Where(p => p.Count >= 2 && Json.Number(p[0]) is not null && Json.Number(p[1]) is not null)
                .Select(p => at + right * (Json.Number(p[0])!.Value * k) + up * (Json.Number(p[1])!.Value * k)).ToList();
            if (pts.Count >= 2) mark.Polyline(pts, path["closed"] is JsonValue cv && cv.TryGetValue(out bool closed) && closed, layer, 0.25, color);
        }
    }

    /// <summary>The tokens a mark's symbol fills its texts with: the element's name and mark, and
    /// its own attributes by key.</summary>
    public static Func<string, (bool, string?)> MarkTokens(IModelView m, Entity element, string? lang) => key => key switch
    {
        "name" => (true, element.Name),
        "mark" => (true, element.Str("mark") ?? element.Name),
        _ => element.Attrs[key] is JsonValue v ? (true, v.ToString()) : (false, null),
    };
}
