using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// A beam: its type's section run along its span, straight or an arc, its top at the level above its
/// storey plus its own top offset.
/// </summary>
public static class Beams
{
    /// <summary>Makes a beam type: the section it is cast or rolled in, and of what.</summary>
    public static Entity CreateType(IEdit edit, string name, Section section, string material)
    {
        var t = new Entity(edit.NewId(), "IfcBeamType", string.IsNullOrWhiteSpace(name) ? "Beam " + section.Label : name.Trim(),
            new JsonObject { ["section"] = section.ToJson(), ["material"] = Materials.Ensure(edit, material).Id }, "BEAM");
        edit.Add(t);
        return t;
    }

    /// <summary>The span of a beam laid by its ends; null for one that has none (a beam kept as its file gave it).</summary>
    public static BeamSpan? Frame(Entity e, IModelView m) =>
        e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray ? SpanOf(m, e) : null;

    public static BeamSpan SpanOf(IModelView m, Entity e) =>
        new(new PathCurve(Place.Point(e, "start"), Place.Point(e, "end"), e.Num("rise", 0)));

    /// <summary>The beam's section and material: its type's, else 300 wide by 500 deep.</summary>
    public static (Section Section, string? Material) Spec(IModelView m, Entity e)
    {
        var type = Place.TypeOf(m, e.Id);
        return (Section.From(type?.Attrs["section"]) ?? Section.Rectangle(0.3, 0.5), type?.Str("material"));
    }

    /// <summary>The level of the beam's top: the top of its storey (3 m up when it says nothing), plus its top offset.</summary>
    public static double Top(IModelView m, Entity e) =>
        Place.Elevation(m, e) + Place.StoreyHeight(m, e) + e.Num("topOffset", 0);

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices? services)
    {
        var span = SpanOf(m, e);
        if (span.Empty) return new([], null, null, ["The beam has no length."]);
        var (section, material) = Spec(m, e);
        var top = Top(m, e);
        Solid? body;
        var foot = Bands.Of(span.Curve, section.Width);
        if (!span.Curve.IsArc)
        {
            // The section stands square to the span, its middle half its depth under the top; a flipped beam's
            // section is turned upside down.
            var t = (span.End - span.Start).Normalized();
            var across = new Vec3(-t.Y, t.X, 0);
            var flip = e.Bool("flipped") ? -1 : 1;
            var origin = span.Start.At(top - section.Depth / 2);
            IReadOnlyList<Vec3> Ring(IReadOnlyList<Vec2> r) => [.. r.Select(p => origin + across * p.X + Vec3.UnitZ * (flip * p.Y))];
            var (ring, holes) = services?.Get<GeometryOptions>()?.Fine == true ? section.Real() : (section.Outline(), section.Holes());
            body = Prism.Extrude(Ring(ring), [.. holes.Select(Ring)], (span.End - span.Start).At(0), "beam");
        }
        else
        {
            // An arc is its band in plan, as deep as the section.
            body = Prism.ExtrudeFootprint(foot, top - section.Depth, section.Depth, "beam");
        }
        if (body is null) return new([], null, null, ["The beam has no section."]);
        var names = new List<string>();
        var parts = CutPriorities.Apply(e, m, services, [new(e.Name, Materials.ColorOf(m, material), body, material, "body")], names);
        return new ElementGeometry(parts, [new("overhead", true, foot)], [span.Start.At(top), span.End.At(top)],
            names.Count > 0 ? names : null) { FineShape = section.HasRealShape && !span.Curve.IsArc && services?.Get<GeometryOptions>()?.Fine == true };
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g is null || g.Parts.Count == 0) yield break;
        var section = Spec(m, e).Section;
        var length = SpanOf(m, e).Curve.Length;
        yield return new QuantitySet("Qto_BeamBaseQuantities",
        [
            new Quantity("Length", length, "LENGTH"),
            new Quantity("CrossSectionArea", section.Area, "AREA", "Cross section"),
            new Quantity("GrossVolume", section.Area * length, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)) * (g.FineShape ? 1 : section.RealRatio), "VOLUME", "Net volume"),
        ]);
    }
}
