using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// A strip footing: its type's width and height run along its line, straight or an arc, from its
/// type's bottom up.
/// </summary>
public static class StripFootings
{
    /// <summary>Makes a strip type: its width, its height, and its bottom against its storey's level.</summary>
    public static Entity CreateType(IEdit edit, string name, double width, double height, double bottom, string material)
    {
        var t = new Entity(edit.NewId(), "IfcFootingType", name, new JsonObject
        {
            ["width"] = width, ["height"] = height, ["bottom"] = bottom, ["material"] = Materials.Ensure(edit, material).Id,
        }, "STRIP_FOOTING");
        edit.Add(t);
        return t;
    }

    /// <summary>Makes a strip type of layers across its width: its height above its middle and below it, and its bottom.</summary>
    public static Entity CreateType(IEdit edit, string name, IReadOnlyList<LayerSpec> layers, double upper, double width, double lower,
        double bottom, string material)
    {
        var t = CreateType(edit, name, width, upper + lower, bottom, material);
        var attrs = t.CloneAttrs();
        attrs["layers"] = new JsonArray([.. layers.Select(l => new JsonObject
        {
            ["material"] = Materials.Ensure(edit, l.Material).Id, ["thickness"] = l.Thickness, ["core"] = l.Core,
        })]);
        edit.Replace(t = t.With(attrs: attrs));
        return t;
    }

    /// <summary>Gives a new footing its type.</summary>
    public static void SetType(IEdit edit, Entity footing, Entity type) => edit.Relate("IfcRelDefinesByType", type.Id, footing.Id);

    /// <summary>A type's width and height; one that says nothing is 0.6 wide and 0.4 high.</summary>
    public static (double Width, double Height) Size(Entity? type) =>
        (type?.NumOrNull("width") is double w and > 0 ? w : 0.6, type?.NumOrNull("height") is double h and > 0 ? h : 0.4);

    public static PathCurve CurveOf(Entity e) => new(Place.Point(e, "start"), Place.Point(e, "end"), e.Num("rise", 0));

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices? services)
    {
        var curve = CurveOf(e);
        if (curve.Length < 0.001) return new([], null, null, ["The strip footing has no length."]);
        var type = Place.TypeOf(m, e.Id);
        var material = type?.Str("material");
        var (width, height) = Size(type);
        var foot = Bands.Of(curve, width);
        var z = Place.Elevation(m, e) + (type?.NumOrNull("bottom") ?? -height);
        if (Prism.ExtrudeFootprint(foot, z, height, "footing") is not { } body) return new([], null, null, ["The strip footing has no width."]);
        var names = new List<string>();
        var parts = CutPriorities.Apply(e, m, services, [new(e.Name, Materials.ColorOf(m, material), body, material, "body")], names);
        return new ElementGeometry(parts, [new("hidden", true, foot)], [curve.A.At(z + height), curve.B.At(z + height)], names.Count > 0 ? names : null);
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g is null || g.Parts.Count == 0) yield break;
        var (width, height) = Size(Place.TypeOf(m, e.Id));
        var length = CurveOf(e).Length;
        yield return new QuantitySet("Qto_FootingBaseQuantities",
        [
            new Quantity("Length", length, "LENGTH"),
            new Quantity("Width", width, "LENGTH"),
            new Quantity("Height", height, "LENGTH"),
            new Quantity("GrossVolume", length * width * height, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Net volume"),
        ]);
    }
}
