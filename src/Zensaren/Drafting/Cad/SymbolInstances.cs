using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>A placed symbol's placement: its insertion point (<c>at</c>), its turn (<c>angle</c>,
/// degrees) and whether it is drawn mirrored (<c>mirror</c>).</summary>
public static class SymbolInstances
{
    /// <summary>Carries the symbol's placement through <paramref name="t"/>; a mirror flips its own.</summary>
    public static void Carry(JsonObject attrs, Placement2D t)
    {
        if (Args.TryPoint(attrs["at"]) is { } at) attrs["at"] = new JsonArray(t.Point(at).X, t.Point(at).Y);
        attrs["angle"] = t.Angle((Json.Number(attrs["angle"]) ?? 0) * Math.PI / 180) * 180 / Math.PI;
        if (t.Mirrored) attrs["mirror"] = !(attrs["mirror"] is JsonValue m && m.TryGetValue(out bool was) && was);
    }
}
