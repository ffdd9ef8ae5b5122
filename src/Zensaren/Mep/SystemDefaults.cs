using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Mep;

/// <summary>How a system's runs are laid unless a run says otherwise: size, bend radius (in sizes),
/// whether supply and return go as a pair and how far apart, the fall, the material, and the height
/// above the storey for each plane.</summary>
public sealed class SystemDefaults
{
    public double Size { get; init; }
    public double BendRadius { get; init; }
    public bool Pair { get; init; }
    public double Separation { get; init; }
    public double Slope { get; init; }
    public string Material { get; init; } = "";
    public double Floor { get; init; } = 0.1;
    public double Ceiling { get; init; } = 2.7;
    public double Wall { get; init; } = 1.2;
    /// <summary>The plane a run lies in when it names none.</summary>
    public string Plane { get; init; } = "floor";

    public double ElevationOf(string? plane) => (plane ?? Plane) switch { "ceiling" => Ceiling, "wall" => Wall, _ => Floor };

    public static SystemDefaults For(string service) => service switch
    {
        "heating" => new() { Size = 0.018, BendRadius = 1.5, Pair = true, Separation = 0.1, Material = "pex-al-pex" },
        "coldWater" => new() { Size = 0.02, BendRadius = 1.5, Material = "pp-r", Plane = "wall", Wall = 0.5 },
        "hotWater" => new() { Size = 0.02, BendRadius = 1.5, Material = "pp-r", Plane = "wall", Wall = 0.6 },
        "drainage" => new() { Size = 0.05, BendRadius = 1, Slope = 0.02, Material = "pvc", Floor = 0 },
        "supplyAir" or "extractAir" => new() { Size = 0.2, BendRadius = 1, Material = "galvanised", Plane = "ceiling" },
        "electrical" => new() { Size = 0.016, BendRadius = 4, Material = "cable", Plane = "wall", Wall = 2.3 },
        "gas" => new() { Size = 0.022, BendRadius = 1.5, Material = "steel", Plane = "wall", Wall = 1.0 },
        "fuelOil" => new() { Size = 0.012, BendRadius = 1.5, Material = "copper" },
        "fireAlarm" => new() { Size = 0.012, BendRadius = 4, Material = "fire-cable", Plane = "ceiling", Ceiling = 2.65 },
        "fireWater" => new() { Size = 0.05, BendRadius = 1.5, Material = "galvanised-pipe", Plane = "ceiling" },
        _ => throw new Zensaren.Platform.CommandException($"There is no service „{service}”."),
    };

    /// <summary>The defaults of a service with a system's own <c>defaults</c> over them.</summary>
    public static SystemDefaults For(string service, JsonObject? own)
    {
        var d = For(service);
        if (own is null) return d;
        double N(string key, double or) => Json.Number(own[key]) ?? or;
        return new()
        {
            Size = N("size", d.Size), BendRadius = N("bendRadius", d.BendRadius),
            Pair = own["pair"] is JsonValue v && v.TryGetValue<bool>(out bool pair) ? pair : d.Pair,
            Separation = N("separation", d.Separation), Slope = N("slope", d.Slope),
            Material = (string?)own["material"] ?? d.Material,
            Floor = N("floor", d.Floor), Ceiling = N("ceiling", d.Ceiling), Wall = N("wall", d.Wall),
            Plane = (string?)own["plane"] ?? d.Plane,
        };
    }

    public JsonNode ToJson() => new JsonObject
    {
        ["size"] = Size, ["bendRadius"] = BendRadius, ["pair"] = Pair, ["separation"] = Separation, ["slope"] = Slope,
        ["material"] = Material, ["plane"] = Plane, ["floor"] = Floor, ["ceiling"] = Ceiling, ["wall"] = Wall,
    };
}
