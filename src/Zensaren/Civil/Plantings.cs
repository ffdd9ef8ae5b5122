using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>A kind of plant: its name, whether a tree or a shrub, its height and spread, its colour.</summary>
public sealed record Species(string Name, string Kind, double Height, double Spread, string Color);

/// <summary>Plantings: a single plant ("at") or a zone ("contour") sown with plants of its species at a
/// density per 100 m², placed by a seed so the same zone always grows the same.</summary>
public static class Plantings
{
    public static readonly IReadOnlyList<Species> Catalog =
    [
        new("Oak", "tree", 15, 10, "#4f7a3a"), new("Lime", "tree", 12, 8, "#5f8f45"), new("Birch", "tree", 10, 5, "#7aa35a"),
        new("Pine", "tree", 14, 6, "#3d6b3f"), new("Hawthorn", "shrub", 3, 2.5, "#6b8f4a"), new("Boxwood", "shrub", 1, 0.8, "#46703c"),
        new("Lavender", "shrub", 0.6, 0.6, "#8b7fb5"), new("Grass", "ground", 0.3, 0.4, "#8fb35a"),
    ];

    public static JsonArray SpeciesJson(IEnumerable<Species> species) => new([.. species.Select(s => new JsonObject
    {
        ["name"] = s.Name, ["kind"] = s.Kind, ["height"] = s.Height, ["spread"] = s.Spread, ["color"] = s.Color,
    })]);

    /// <summary>A species by its catalogue name, or given whole ({name, kind, height, spread, color}); null otherwise.</summary>
    public static Species? Parse(JsonNode? n)
    {
        if (n is JsonValue v && v.TryGetValue(out string? name))
            return Catalog.FirstOrDefault(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (n is not JsonObject o || ((string?)o["name"])?.Trim() is not { Length: > 0 } own) return null;
        var known = Catalog.FirstOrDefault(s => string.Equals(s.Name, own, StringComparison.OrdinalIgnoreCase));
        double height = Json.Number(o["height"]) ?? known?.Height ?? 3, spread = Json.Number(o["spread"]) ?? known?.Spread ?? 2;
        if (!(height > 0) || !(spread > 0)) return null;
        return new Species(own, (string?)o["kind"] ?? known?.Kind ?? "shrub", height, spread, (string?)o["color"] ?? known?.Color ?? "#5a9440");
    }

    /// <summary>Plants per 100 m², kept between 0.1 and 500.</summary>
    public static double Density(double asked) => Math.Clamp(double.IsFinite(asked) ? asked : 3, 0.1, 500);

    public static bool IsZone(Entity e) => e.Attrs["contour"] is JsonArray;

    private static List<Species> SpeciesOf(Entity e)
    {
        var own = (e.Attrs["species"] as JsonArray ?? []).Select(Parse).OfType<Species>().ToList();
        return own.Count > 0 ? own : [.. Catalog];
    }

    /// <summary>Where the plants stand, and of which species: at random in the zone, the same every time.</summary>
    public static List<(Vec2 At, Species Species)> Plants(Entity e)
    {
        var species = SpeciesOf(e);
        if (!IsZone(e))
            return e.Attrs["at"] is JsonArray { Count: >= 2 } at && Json.Number(at[0]) is { } x && Json.Number(at[1]) is { } y
                ? [(new Vec2(x, y), species[0])] : [];
        var contour = PointLists.Xy(e.Attrs["contour"]);
        if (contour.Count < 3) return [];
        double area = Math.Abs(Polygon2.SignedArea(contour));
        int count = Math.Min(2000, (int)Math.Round(area * (e.NumOrNull("density") ?? 3) / 100));
        var rng = new Random((int)(e.NumOrNull("seed") ?? 1));
        double x0 = contour.Min(p => p.X), x1 = contour.Max(p => p.X), y0 = contour.Min(p => p.Y), y1 = contour.Max(p => p.Y);
        var plants = new List<(Vec2, Species)>();
        for (int tries = 0; plants.Count < count && tries < count * 50; tries++)
        {
            var p = new Vec2(x0 + rng.NextDouble() * (x1 - x0), y0 + rng.NextDouble() * (y1 - y0));
            if (Polygon2.Contains(contour, p)) plants.Add((p, species[rng.Next(species.Count)]));
        }
        return plants;
    }

    /// <summary>Each plant as a stem under a crown, standing on the ground; in plan its crown's circle at its point, and a zone's contour.</summary>
    public static ElementGeometry? Geometry(Entity e, IModelView m)
    {
        var parts = new List<GeometryPart>();
        List<PlanItem> plan = IsZone(e) ? [new("zone", true, PointLists.Xy(e.Attrs["contour"]))] : [];
        foreach (var (at, s) in Plants(e))
        {
            double z = SiteGround.At(m, at), r = s.Spread / 2;
            plan.Add(new("plant", true, ViewMark.Circle(at, r)));
            double stem = s.Kind == "tree" ? s.Height * 0.35 : 0;
            if (stem > 0 && Prism.ExtrudeFootprint(ViewMark.Circle(at, Math.Max(0.05, s.Height / 60), 8), [], z, stem, "stem") is { } trunk)
                parts.Add(new GeometryPart("Stem", "#6b4e2e", trunk, null, "stem"));
            if (Prism.ExtrudeFootprint(ViewMark.Circle(at, r, 12), [], z + stem, s.Height - stem, "crown") is { } crown)
                parts.Add(new GeometryPart(s.Name, s.Color, crown, null, "crown"));
        }
        return new ElementGeometry(parts, plan);
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        var plants = Plants(e);
        var items = new List<Quantity> { new("Count", plants.Count, "COUNT", "Plants") };
        if (IsZone(e)) items.Add(new("Area", Math.Abs(Polygon2.SignedArea(PointLists.Xy(e.Attrs["contour"]))), "AREA", "Area"));
        yield return new QuantitySet("Zensaren_PlantingQuantities", items);
    }
}
