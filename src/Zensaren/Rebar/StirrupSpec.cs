using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Rebar;

/// <summary>The ties a beam or column type lays along its members ("stirrups"): whether it does, the concrete
/// cover to them, their diameter and step, and their mark.</summary>
public sealed record StirrupSpec(bool Enabled, double Cover, double Diameter, double Step, int Mark)
{
    public static StirrupSpec Default() => new(false, 0.025, 0.008, 0.15, 0);

    public static StirrupSpec? Of(Entity type)
    {
        if (type.Attrs["stirrups"] is not JsonObject o) return null;
        var d = Default();
        return new(o["enabled"] is JsonValue v && v.TryGetValue(out bool on) ? on : true,
            Json.Number(o["cover"]) ?? d.Cover, Json.Number(o["diameter"]) ?? d.Diameter,
            Json.Number(o["step"]) is double s && s > 0 ? s : d.Step, (int)(Json.Number(o["mark"]) ?? 0));
    }
}
