using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// A wall type's core built in zones up its height (a plinth, the masonry, a ring beam), kept on the
/// type under <c>zones</c>: [{name, material, key, role, height}], from the bottom; a zone with no
/// height takes what the others leave.
/// </summary>
public static class WallZones
{
    public sealed record Zone(string Name, string? Material, string Key, string Role, double? Height);

    public static IReadOnlyList<Zone> Of(Entity type) =>
        type.Attrs["zones"] is JsonArray a
            ? [.. a.OfType<JsonObject>().Select((z, i) => new Zone((string?)z["name"] ?? $"Zone {i + 1}", (string?)z["material"],
                (string?)z["key"] ?? i.ToString(System.Globalization.CultureInfo.InvariantCulture), (string?)z["role"] ?? "masonry", Json.Number(z["height"])))]
            : [];

    /// <summary>The zones stacked on a wall of that height, each cut at the top.</summary>
    public static IReadOnlyList<ZoneBand> Bands(IReadOnlyList<Zone> zones, double height)
    {
        double fixedSum = zones.Sum(z => z.Height ?? 0);
        int free = zones.Count(z => z.Height is null);
        double rest = free > 0 ? Math.Max(0, height - fixedSum) / free : 0, z0 = 0;
        var bands = new List<ZoneBand>();
        foreach (var zone in zones)
        {
            double z1 = Math.Min(height, z0 + (zone.Height ?? rest));
            if (z1 - z0 > 1e-9) bands.Add(new ZoneBand(zone, z0, z1));
            z0 = z1;
        }
        return bands;
    }

    public static QuantitySet Quantities(Zone zone, double z0, double z1, double length, double thickness, double volume) =>
        new("Zensaren_WallZoneQuantities",
        [
            new("Height", z1 - z0, "LENGTH"), new("Length", length, "LENGTH"), new("Width", thickness, "LENGTH"),
            new("NetSideArea", thickness > 0 ? volume / thickness : 0, "AREA", "Net side area"),
            new("NetVolume", volume, "VOLUME", "Net volume"),
        ], "zone:" + zone.Key, zone.Name, zone.Material);
}
