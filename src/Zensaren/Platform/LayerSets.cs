using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The layers a wall or floor type is made of, kept on the type under <c>layers</c>
/// ([{material, name, thickness, core, extendDown?, extendUp?}, …], material by id), and how they are
/// laid out on an element of that type: across a wall's axis (AXIS2), layer 0 from its right face,
/// or down from a floor's top (AXIS3), layer 0 on top; a flip turns the order round.
/// </summary>
public static class LayerSets
{
    /// <summary>One layer of a type.</summary>
    public sealed record Layer(string? Material, string Name, double Thickness, bool Core, bool? ExtendDown = null, bool? ExtendUp = null);

    public static IReadOnlyList<Layer> LayersOf(IModelView m, string typeId) =>
        m.Get(typeId)?.Attrs["layers"] is JsonArray a
            ? [.. a.OfType<JsonObject>().Select(l => new Layer((string?)l["material"], (string?)l["name"] ?? "Layer",
                Json.Number(l["thickness"]) ?? 0, l["core"] is JsonValue c && c.TryGetValue<bool>(out var core) && core,
                (bool?)l["extendDown"], (bool?)l["extendUp"]))]
            : [];

    /// <summary>The element's layers as laid out, or null when its type has none.</summary>
    public static IReadOnlyList<LayerBand>? BandsOf(IModelView m, string id)
    {
        if (m.Get(id) is not { } e || m.RelatingOf(id, "IfcRelDefinesByType") is not { } type) return null;
        var layers = LayersOf(m, type.Id);
        if (layers.Count == 0) return null;
        double total = layers.Sum(l => l.Thickness), offset = e.Num("layerOffset");
        var bands = new List<LayerBand>();
        if (e.Str("layerAxis") == "AXIS3")
        {
            // Down from the reference: layer 0 on top, each next one under it; laid upwards, layer 0 at the bottom.
            bool down = e.Str("layerSense") != "up";
            double at = offset;
            for (int i = 0; i < layers.Count; i++)
            {
                double next = down ? at - layers[i].Thickness : at + layers[i].Thickness;
                bands.Add(new(i, Math.Min(at, next), Math.Max(at, next), layers[i].Core, layers[i].Material, layers[i].Name));
                at = next;
            }
            return [.. bands.OrderBy(b => b.From)];
        }
        // Across the axis, centred on it; a flip lays layer 0 on the left face.
        bool flip = e.Bool("layerFlip");
        double from = offset - total / 2;
        foreach (int i in flip ? Enumerable.Range(0, layers.Count).Reverse() : Enumerable.Range(0, layers.Count))
        {
            bands.Add(new(i, from, from + layers[i].Thickness, layers[i].Core, layers[i].Material, layers[i].Name));
            from += layers[i].Thickness;
        }
        return bands;
    }

    /// <summary>Turns the element's layers round, the outer one inner.</summary>
    public static void Flip(ICommandContext ctx, string id)
    {
        var e = ctx.Model.Get(id) ?? throw new CommandException($"There is no {id}.");
        var a = e.CloneAttrs();
        a["layerFlip"] = !e.Bool("layerFlip");
        ctx.Replace(e.With(attrs: a));
    }

    /// <summary>The surface layer a band is drawn on in plan: its material's name.</summary>
    public static string? SubOf(IModelView m, LayerBand band) => band.Material is { } id ? m.Get(id)?.Name : null;

    public static void Validate(IReadOnlyList<LayerSpec>? layers, string what)
    {
        if (layers is null || layers.Count == 0) throw new CommandException($"{what} needs at least one layer.");
        if (layers.Any(l => string.IsNullOrWhiteSpace(l.Material))) throw new CommandException($"{what}'s layers each need a material.");
        if (layers.Any(l => !(l.Thickness >= 0) || l.Thickness > 10)) throw new CommandException($"{what}'s layers are from 0 to 10 m thick.");
        if (layers.Sum(l => l.Thickness) <= 1e-6) throw new CommandException($"{what} has no thickness.");
        if (layers.Count(l => l.Core) > 1) throw new CommandException($"{what} has one core at most.");
    }

    /// <summary>A length in whole millimetres, as a type's name carries it.</summary>
    public static string Millimetres(double metres) => Math.Round(metres * 1000).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>Gives the type its layers, each material made where the project lacks it.</summary>
    public static void Attach(IEdit edit, Entity type, IReadOnlyList<LayerSpec> layers)
    {
        var a = (edit.Model.Get(type.Id) ?? type).CloneAttrs();
        a["layers"] = new JsonArray([.. layers.Select(l => (JsonNode)new JsonObject
        {
            ["material"] = Materials.Ensure(edit, l.Material).Id, ["name"] = l.Material.Trim(), ["thickness"] = l.Thickness, ["core"] = l.Core,
        })]);
        edit.Replace((edit.Model.Get(type.Id) ?? type).With(attrs: a));
    }

    public static void Rewrite(IEdit edit, Entity type, IReadOnlyList<LayerSpec> layers) => Attach(edit, type, layers);

    /// <summary>Lays the type's layers out on the element along an axis, from the offset the element
    /// and type give; <paramref name="down"/> hangs a floor's layers under its reference.</summary>
    public static void LayOut(IEdit edit, Entity el, Entity type, string axis, Func<Entity, Entity, double> offset, bool down)
    {
        var e = edit.Model.Get(el.Id) ?? el;
        var a = e.CloneAttrs();
        a["layerAxis"] = axis;
        a["layerOffset"] = offset(e, type);
        a["layerSense"] = down ? "down" : "up";
        edit.Replace(e.With(attrs: a));
    }
}
