using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// A pad footing: its type's steps stacked from its bottom, the largest lowest, turned about its point.
/// One that follows its column (as it does unless told otherwise) stands where the column on it stands,
/// turned as it is.
/// </summary>
public static class PadFootings
{
    /// <summary>Makes a pad type: its steps, lowest first, and its bottom against its storey's level.</summary>
    public static Entity CreateType(IEdit edit, string name, IReadOnlyList<PadStep> steps, double bottom, string material)
    {
        var t = new Entity(edit.NewId(), "IfcFootingType", name, new JsonObject
        {
            ["steps"] = new JsonArray([.. steps.Select(s => new JsonObject { ["length"] = s.Length, ["width"] = s.Width, ["height"] = s.Height })]),
            ["bottom"] = bottom,
            ["material"] = Materials.Ensure(edit, material).Id,
        }, "PAD_FOOTING");
        edit.Add(t);
        return t;
    }

    /// <summary>A type's steps; a type without them is one step of 1.2 by 1.2 by 0.5 m.</summary>
    public static IReadOnlyList<PadStep> Steps(Entity? type)
    {
        var steps = (type?.Attrs["steps"] as JsonArray)?.OfType<JsonObject>()
            .Select(s => new PadStep(Json.Number(s["length"]) ?? 0, Json.Number(s["width"]) ?? 0, Json.Number(s["height"]) ?? 0))
            .Where(s => s.Length > 0 && s.Width > 0 && s.Height > 0).ToList();
        return steps is { Count: > 0 } ? steps : [new PadStep(1.2, 1.2, 0.5)];
    }

    /// <summary>Where the pad stands and how it is turned: its column's point and turn when it follows the
    /// column standing within its lowest step, else its own.</summary>
    public static (Vec2 At, double Rotation) Spot(IModelView m, Entity e)
    {
        var at = Place.Point(e);
        var rotation = e.Num("rotation", 0);
        if (e.Attrs["followColumn"] is JsonValue f && f.TryGetValue(out bool follow) && !follow) return (at, rotation);
        var first = Steps(Place.TypeOf(m, e.Id))[0];
        var storey = Spatial.StoreyOf(m, e.Id)?.Id;
        var outline = Place.Placed(Section.Rectangle(first.Length, first.Width).Outline(), at, rotation);
        var column = m.OfClass("IfcColumn")
            .Where(c => Spatial.StoreyOf(m, c.Id)?.Id == storey && Polygon2.Contains(outline, Place.Point(c)))
            .MinBy(c => (Place.Point(c) - at).Length);
        return column is null ? (at, rotation) : (Place.Point(column), column.Num("rotation", 0));
    }

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices? services)
    {
        var type = Place.TypeOf(m, e.Id);
        var material = type?.Str("material");
        var (at, rotation) = Spot(m, e);
        // The bottom is given against the storey's level; a type that says nothing has its top at that level.
        var steps = Steps(type);
        var z = Place.Elevation(m, e) + (type?.NumOrNull("bottom") ?? -steps.Sum(s => s.Height));
        var parts = new List<GeometryPart>();
        for (int i = 0; i < steps.Count; i++)
        {
            var outline = Place.Placed(Section.Rectangle(steps[i].Length, steps[i].Width).Outline(), at, rotation);
            if (Prism.ExtrudeFootprint(outline, z, steps[i].Height, "footing") is { } step)
                parts.Add(new(e.Name, Materials.ColorOf(m, material), step, material, i == 0 ? "body" : "step" + i));
            z += steps[i].Height;
        }
        var names = new List<string>();
        parts = CutPriorities.Apply(e, m, services, parts, names);
        var foot = Place.Placed(Section.Rectangle(steps[0].Length, steps[0].Width).Outline(), at, rotation);
        return new ElementGeometry(parts, [new("hidden", true, foot)], [at.At(z)], names.Count > 0 ? names : null);
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g is null || g.Parts.Count == 0) yield break;
        var steps = Steps(Place.TypeOf(m, e.Id));
        yield return new QuantitySet("Qto_FootingBaseQuantities",
        [
            new Quantity("Length", steps[0].Length, "LENGTH"),
            new Quantity("Width", steps[0].Width, "LENGTH"),
            new Quantity("Height", steps.Sum(s => s.Height), "LENGTH"),
            new Quantity("GrossVolume", steps.Sum(s => s.Length * s.Width * s.Height), "VOLUME", "Gross volume"),
            new Quantity("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Net volume"),
        ]);
    }
}
