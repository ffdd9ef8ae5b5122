using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A room finish type (its <c>spec</c>): the layers of the floor (from the room's level down), of
/// the walls (from the wall toward the room) and of the ceiling (from the soffit down); how high the walls'
/// finish runs (to the ceiling where none is given); whether the floor runs into the doorways; the slab it
/// stands on; the plan hatches of floor and ceiling.</summary>
public sealed record RoomFinishSpec(string Name, IReadOnlyList<FinishLayer>? Floor = null, IReadOnlyList<FinishLayer>? Walls = null,
    IReadOnlyList<FinishLayer>? Ceiling = null, double? WallHeight = null, bool Thresholds = false, FinishSlab? Slab = null,
    FinishHatch? FloorHatch = null, FinishHatch? CeilingHatch = null)
{
    static FinishLayer L(string material, double thickness, params FinishPart[] parts) => new(material, thickness, parts.Length > 0 ? parts : null);

    /// <summary>A plain finish: tiles on screed, plaster and paint on walls and ceiling.</summary>
    public static RoomFinishSpec Default(string name) => new(name,
        Floor: [L("Ceramic tiles", 0.01), L("Screed", 0.05)],
        Walls: [L("Plaster", 0.015), L("Paint", 0)],
        Ceiling: [L("Plaster", 0.01), L("Paint", 0)]);

    /// <summary>The finishes offered ready-made.</summary>
    public static readonly IReadOnlyList<RoomFinishSpec> Library =
    [
        Default("Tiles and paint"),
        new("Oak parquet", Floor: [L("Oak parquet", 0.015), L("Screed", 0.05)], Walls: [L("Plaster", 0.015), L("Paint", 0)],
            Ceiling: [L("Plaster", 0.01), L("Paint", 0)], Thresholds: true),
        new("Tiled bathroom", Floor: [L("Porcelain tiles", 0.01), L("Waterproofing", 0.002), L("Screed", 0.05)],
            Walls: [L("Plaster", 0.015), L("Paint", 0, new FinishPart("Ceramic tiles", 2.1, 0.01))], Ceiling: [L("Plaster", 0.01), L("Paint", 0)]),
        new("Suspended ceiling", Ceiling: [L("", 0.2), L("Gypsum board", 0.0125)]),
    ];

    /// <summary>A spec from a request, refused where it cannot be read or a layer is out of bounds.</summary>
    public static RoomFinishSpec From(JsonNode? n)
    {
        RoomFinishSpec? spec;
        try { spec = n?.Deserialize(ArchitectureJson.Default.RoomFinishSpec); }
        catch (JsonException e) { throw new CommandException("The finish cannot be read: " + e.Message); }
        if (spec is null || string.IsNullOrWhiteSpace(spec.Name)) throw new CommandException("A finish needs a spec with a name.");
        var layers = new[] { spec.Floor, spec.Walls, spec.Ceiling }.SelectMany(l => l ?? []).ToList();
        if (layers.Count == 0) throw new CommandException("A finish has layers on its floor, walls or ceiling.");
        foreach (var l in layers)
            if (l.Material is null || !(l.Thickness >= 0 && l.Thickness <= 0.5)
                || (l.Parts ?? []).Any(p => p.Material is null || !(p.Height > 0) || p.Thickness is < 0 or > 0.5))
                throw new CommandException($"„{l.Material}”: a finish layer is 0 to 0.5 m thick, and each of its parts has a height.");
        if (spec.WallHeight is not null and not > 0) throw new CommandException("The walls' finish height is above 0.");
        if (spec.Slab is { Material: null or "" }) throw new CommandException("The finish's slab names its material.");
        return spec;
    }

    public JsonObject ToJson() => (JsonObject)JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.RoomFinishSpec)!;

    /// <summary>Every material the spec names.</summary>
    public IEnumerable<string> Materials() =>
        new[] { Floor, Walls, Ceiling }.SelectMany(l => l ?? [])
            .SelectMany(l => (l.Parts ?? []).Select(p => p.Material).Prepend(l.Material))
            .Append(Slab?.Material ?? "").Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
}
