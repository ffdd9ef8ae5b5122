/*
 * Subtracts the solids of the elements that an element's cutBy names from each of its geometry
 * parts, using the ISolidBooleans and IGeometryProducers services. The parts come back unchanged
 * when no ids are named, when either service is missing, or when no cutter yields a solid.
 */
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Elements that an element gives way to: the bodies of those its <c>cutBy</c> names are taken
/// out of its parts.</summary>
public static class CutPriorities
{
    public static List<GeometryPart> Apply(Entity e, IModelView m, IServices? services, List<GeometryPart> parts, List<string> problems)
    {
        var ids = e.Attrs["cutBy"] is System.Text.Json.Nodes.JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToList() : [];
        if (ids.Count == 0 || services?.Get<ISolidBooleans>() is not { } booleans || services.Get<IGeometryProducers>() is not { } producers) return parts;
        // Each cutter's geometry is produced afresh through its class's producer. Ids that resolve
        // to nothing, and classes without a producer, add no cutters.
        var cutters = ids.Select(m.Get).OfType<Entity>()
            .SelectMany(x => producers.Geometry(x.Class)?.Invoke(x, m, null)?.Parts ?? []).Select(p => p.Solid).ToList();
        if (cutters.Count == 0) return parts;
        return [.. parts.Select(p =>
        {
            // A part whose difference comes back null is left out of the result. When the boolean
            // operation throws, the part is kept uncut and a problem is recorded.
            try { return booleans.Difference(p.Solid, cutters, p.Solid.Tag) is { } cut ? p with { Solid = cut } : null; }
            catch (InvalidOperationException ex) { problems.Add($"{p.Name}: what cuts it could not be taken out ({ex.Message})."); return p; }
        }).OfType<GeometryPart>()];
    }
}
