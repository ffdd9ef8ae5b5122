using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// A column: a section extruded upright from the level it stands on, as high as its own or its
/// type's height, else its storey's.
/// </summary>
public static class Columns
{
    /// <summary>Makes a column type: the section it is cast in, how tall, and of what.</summary>
    public static Entity CreateType(IEdit edit, string? name, Section section, double? height, string material = "Reinforced concrete")
    {
        var label = section.Label;
        var a = new JsonObject
        {
            ["section"] = section.ToJson(),
            ["material"] = Materials.Ensure(edit, material).Id,
        };
        // Leaving height off lets each column take its storey's height, so one type serves storeys
        // of different heights.
        if (height is { } h) { a["height"] = h; } // else the storey's height
        var t = new Entity(edit.NewId(), "IfcColumnType", string.IsNullOrWhiteSpace(name) ? "Column " + label : name.Trim(), a, "COLUMN");
        edit.Add(t);
        return t;
    }

    /// <summary>A 300 by 300 column of reinforced concrete, the height from the storey it stands on.</summary>
    public static Entity DefaultType(IEdit edit) => CreateType(edit, null, Section.Rectangle(0.3, 0.3), null);

    /// <summary>
    /// The cross-section a column is working to, its material, and its height: its type's section,
    /// else 300 squared; its own height, else its type's, else its storey's, 3 metres when that
    /// storey says nothing.
    /// </summary>
    public static (Section Section, string? Material, double Height) Spec(IModelView m, Entity column)
    {
        var type = Place.TypeOf(m, column.Id);
        var section = Section.From(type?.Attrs["section"]) ?? Section.Rectangle(0.3, 0.3);
        // A column's own height wins over its type's, and the type's over the storey's.
        var height = column.NumOrNull("height") ?? type?.NumOrNull("height") ?? Place.StoreyHeight(m, column);
        return (section, type?.Str("material"), height);
    }

    /// <summary>The body the column is drawn as: the section swung through its rotation, upright.</summary>
    public static Solid? Envelope(Entity column, IModelView m)
    {
        var (section, _, height) = Spec(m, column);
        // The base sits at the storey elevation plus the column's own baseOffset.
        var z = Place.Elevation(m, column) + column.Num("baseOffset", 0);
        return Prism.ExtrudeFootprint(Place.Placed(section.Outline(), Place.Point(column), column.Num("rotation", 0)), z, height, "column");
    }

    public static ElementGeometry Geometry(Entity column, IModelView m, IServices? services)
    {
        var (section, material, _) = Spec(m, column);
        // With the fine option a section takes its real shape (an I-beam's flanges and web).
        var box = Envelope(column, m);
        if (box is null)
        {
            return new([], null, null, ["The column has no height."]);
        }
        // Without services or options the plain outline is used.
        var fine = services?.Get<GeometryOptions>()?.Fine == true;
        var (ring, holes) = fine ? section.Real() : (section.Outline(), section.Holes());
        // Only a section without holes is rebuilt from its real ring here; a hollow one is handled
        // below.
        if (fine && holes.Count == 0)
        {
            // A solid rolled section takes its exact cross-section
            var zb = Place.Elevation(m, column) + column.Num("baseOffset", 0);
            var h0 = Spec(m, column).Height;
            box = Prism.ExtrudeFootprint(Polygon2.EnsureCcw(Place.Placed(ring, Place.Point(column), column.Num("rotation", 0)).ToList()), zb, h0, "column") ?? box;
        }
        var b = 0.0;
        if (holes.Count > 0)
        {
            // A hollow section's holes run the whole height
            b = Place.Elevation(m, column) + column.Num("baseOffset", 0);
            // The ring and holes are raised to the base level b before the extrusion, so b must be
            // set first.
            box = Prism.Extrude(
                Ring(ring), [.. holes.Select(Ring)],
                new Vec3(0, 0, Spec(m, column).Height), "column") ?? box;
        }
        // Ring reads b when it is called, not when it is declared, so it places rings at the base
        // only after b is set.
        IReadOnlyList<Vec3> Ring(IEnumerable<Vec2> r) => [.. Place.Placed(r, Place.Point(column), column.Num("rotation", 0)).Select(p => p.At(b))];
        var names = new List<string>();
        var parts = CutPriorities.Apply(column, m, services, [new(column.Name, Materials.ColorOf(m, material), box, material, "body")], names);
        parts = LayerExtentCuts.Apply(column, m, services, parts, names);
        // The plan cut always uses the plain outline, even when the body takes the real shape.
        var foot = Place.Placed(section.Outline(), Place.Point(column), column.Num("rotation", 0));
        return new ElementGeometry(parts, [new("cut", true, foot, 0, 2)], [Place.Point(column).At(Place.Elevation(m, column))], names.Count > 0 ? names : null) { FineShape = fine && section.HasRealShape };
    }

    public static IEnumerable<QuantitySet> Quantities(Entity column, ElementGeometry? g, IModelView m)
    {
        // Without geometry or parts there are no quantities at all.
        if (g is null || g.Parts.Count == 0) { yield break; }
        var (section, _, height) = Spec(m, column);
        // A plain body's measured volume is scaled by the section's RealRatio, a body in the real shape's
        // is the member's already; gross volume comes from area times height instead, with no cuts.
        var netVolume = g.Parts.Sum(p => Measure.Volume(p.Solid)) * (g.FineShape ? 1 : section.RealRatio);
        yield return new QuantitySet("Qto_ColumnBaseQuantities",
        [
            new Quantity("Length", height, "LENGTH"),
            new Quantity("CrossSectionArea", section.Area, "AREA", "Cross section"),
            new Quantity("GrossVolume", section.Area * height, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", netVolume, "VOLUME", "Net volume"),
        ]);
    }
}
