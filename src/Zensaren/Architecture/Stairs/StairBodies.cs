using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>A stair's body: each flight a solid of its steps (their side profile, down to the flight's foot,
/// swept across its width), a part keyed <c>flight:i</c>; and each flight's counts and sizes.</summary>
public static class StairBodies
{
    /// <summary>The quantity set a flight's counts and sizes stand under, as the IFC export reads them.</summary>
    public const string FlightSet = "Qto_StairFlightBaseQuantities";

    public static ElementGeometry? Geometry(Entity e, IModelView m, IServices? services)
    {
        if (StairBuilder.Resolve(m, e) is not (var r, var place, _)) return null;
        Vec2 Along(Vec2 v) => place.Dir * v.X + place.Dir.Perp * v.Y;
        var parts = new List<GeometryPart>();
        for (int i = 0; i < r.Flights.Count; i++)
        {
            var f = r.Flights[i];
            double hw = r.WidthOf(f) / 2, z = place.Z0 + f.Z0;
            Vec3 P(double u, double h) => place.World(f.Start + f.Dir * u - f.Left * hw) is var w ? new(w.X, w.Y, z + h) : default;
            // Each step's riser then its tread, then down the flight's end and back along its foot.
            var profile = new List<Vec3> { P(0, 0) };
            for (int s = 0; s < f.Risers; s++)
                profile.AddRange([P(s * r.Tread, (s + 1) * r.RiserHeight), P((s + 1) * r.Tread, (s + 1) * r.RiserHeight)]);
            profile.Add(P(f.Risers * r.Tread, 0));
            var across = Along(f.Left * (2 * hw));
            if (Prism.Extrude(profile, [], new Vec3(across.X, across.Y, 0), $"{e.Name} flight {i + 1}") is { } solid)
                parts.Add(new GeometryPart($"Flight {i + 1}", "#b9a98f", solid, null, $"flight:{i}"));
        }
        return parts.Count == 0 ? null : new ElementGeometry(parts);
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (StairBuilder.Resolve(m, e) is not (var r, _, _)) yield break;
        for (int i = 0; i < r.Flights.Count; i++)
        {
            var f = r.Flights[i];
            var solid = g?.Parts.FirstOrDefault(p => p.Key == $"flight:{i}")?.Solid;
            yield return new QuantitySet(FlightSet,
            [
                new("NumberOfRiser", f.Risers, "COUNT"), new("NumberOfTreads", f.Risers, "COUNT"),
                new("RiserHeight", r.RiserHeight, "LENGTH"), new("TreadLength", r.Tread, "LENGTH"),
                new("Length", f.Risers * r.Tread, "LENGTH"), new("GrossVolume", solid is null ? 0 : Measure.Volume(solid), "VOLUME"),
            ], $"flight:{i}");
        }
    }
}
