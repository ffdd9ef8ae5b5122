using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>The architecture module's commands.</summary>
public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
    /// <summary>
    /// The structure filter defaults to "!none" when no structure is given.
    /// </summary>
    static IReadOnlyList<IReadOnlyDictionary<string, string[]>> FramedAs(string structure = null) => [new Dictionary<string, string[]> { ["shape"] = ["!flat", "!barrel"], ["structure"] = [structure ?? "!none"] }];


    /// <summary>
    /// A roof work-in-progress from its attributes and an optional equations set: catalogued fields from the class and convention, the profile shape-dependently, the geometry (item, not whole-attrs, so a preview carries no ids).
    /// </summary>
    internal static Entity RoofDraft(IModelView m, Entity roof, JsonObject a)
    {
        var attrs = roof.CloneAttrs();
        // A project style takes precedence over the catalog; the catalog is consulted only when
        // the project has no set of that name.
        var set = ProjectRoofStyles.Of(m, (string)a["style"]);
        if (set != null)
        {
            /* A style of the model: the whole house line, from the project's table. */
            ProjectRoofStyles.Apply(attrs, set, Roof.Contour(roof));
        }
        else if ((string)a["style"] is { Length: > 0 } key)
        {
            var style = RoofCatalog.StyleOf(key) ?? throw new CommandException($"There is no roof style „{key}”.");
            // Old per-edge settings are dropped so the style's edges apply to the roof.
            attrs.Remove("edges");
            /* Only the keys the style names are its own: giving one resets the others to what the type says of them. */
            string[] own = style.Structure != null ? ["eaveOffset", "rafterTail", "rafterSeat"] : ["structure", "rafterSection", "rafterSpacing", "purlins", "eaveOffset", "webSection", "timberGrade", "rafterTail", "rafterSeat"];
            foreach (var (name, value) in Roof.Attrs(style, Roof.Contour(roof)))
            {
                // Keys outside the style's own list are always overwritten from the style, while
                // its own keys are filled only where the roof has no value yet. The covering
                // material is never taken from the style, so the roof keeps the one it has.
                if (name != "coveringMaterial" && (!own.Contains(name) || attrs[name] == null)) attrs[name] = value?.DeepClone();
            }
            // Shape-specific keys are cleared when the new style's shape does not use them.
            if (style.Shape != "mansard") { attrs.Remove("upperPitch"); attrs.Remove("mansardInset"); }
            if (style.Shape != "barrel") attrs.Remove("rise");
            // An empty gutter color in the style means the roof carries no gutter color key at
            // all.
            if (style.GutterColor.Length == 0) attrs.Remove("gutterColor");
        }
        /* Every declared field of the class, however the draft came: the layout dialog carries them in attrs, so one built off it has neither the structure's scheme nor its timber. */
        var fields = RoofClass?.Fields ?? [];
        foreach (var (k, node) in (a["attrs"] as JsonObject) ?? new JsonObject())
        {
            var field = fields.FirstOrDefault(x => x.Key == k && !x.ReadOnly);
            // lowEdge and gutterColor are accepted even when the class does not declare them, as a
            // number and a color.
            if (field == null && k is "lowEdge" or "gutterColor") field = new FieldDescriptor(k, k, k == "lowEdge" ? "number" : "color");
            if (field == null) throw new CommandException($"„{k}” is not a roof field.");
            // A null value removes the field instead of checking it.
            if (node == null) attrs.Remove(k); else attrs[k] = Fields.Check(field, node);
        }
        if (a["points"] != null || a["x1"] != null)
        {
            var fitted = Slabs.CheckContour(Points(a));
            attrs["contour"] = Slabs.ContourJson(fitted);
            if (!a.ContainsKey("edges"))
            {
                /* A style's name for each edge, carried by the corner's matching point, so a reshape keeps them. */
                RoofEdges.Renumber(attrs, RoofEdges.Match(Roof.Contour(roof), fitted));
            }
        }
        // Counted after any new contour is set, so edge entries are checked against the reshaped
        // outline.
        var count = Slabs.Contour(roof.With(attrs: attrs)).Count;
        if (a.ContainsKey("edges"))
        {
            if (a["edges"] is JsonArray edges)
            {
                // Fewer entries than edges is allowed, and the trailing edges carry nothing. More
                // is refused.
                if (edges.Count > count) throw new CommandException($"The roof has {count} edges, not {edges.Count}.");
                var kept = new JsonArray();
                foreach (var node in edges)
                {
                    // A non-object entry keeps its slot as null, so later entries stay matched to
                    // their edge index.
                    if (node is not JsonObject one) { kept.Add(null); continue; }
                    var clean = new JsonObject();
                    if ((string)one["kind"] is { } kind) { if (kind is not ("eave" or "gable")) throw new CommandException("An edge is an eave or a gable."); clean["kind"] = kind; }
                    if (Json.Number(one["pitch"]) is { } pitch) clean["pitch"] = pitch;
                    if (Json.Number(one["overhang"]) is { } over) clean["overhang"] = over;
                    // A gutter is stored only when it is turned off. True or an unreadable value
                    // leaves the key out.
                    if (one["gutter"] is JsonValue gutter && gutter.TryGetValue<bool>(out var on) && !on) clean["gutter"] = false;
                    kept.Add(clean.Count > 0 ? clean : null);
                }
                /* A run with nothing on it carries no edge at all, so a draft with no edges round says so. */
                if (kept.Any(x => x != null)) attrs["edges"] = kept; else attrs.Remove("edges");
            }
            else attrs.Remove("edges");
        }
        /* Its own shape and proportions on, the style it came from is gone, whatever it was given. */
        if (a.ContainsKey("edges") || (a["attrs"] as JsonObject)?.Count > 0) attrs.Remove("style");
        // Coverings are carried from the roof's stored attributes onto the draft.
        RoofCoverings.Follow(roof.Attrs, attrs);
        return roof.With(attrs: attrs);
    }

    /// <summary>Refuses a roof whose resolved shape reports a problem.</summary>
    static void CheckRoof(IModelView m, Entity roof)
    {
        var solved = Roof.Resolve(roof, m);
        // A roof that does not resolve is not refused here.
        if (solved == null) return;
        var problem = Roof.Problem(solved);
        if (problem != null) throw new CommandException(problem);
    }

    static IReadOnlyList<Vec2> Points(JsonObject a) => Args.Points(a);

    /// <summary>
    /// Refuses a roof whose openings cannot stay: a flat roof takes none, a barrel roof takes none yet, and an opening left without a place stops the reshape.
    /// </summary>
    static void CheckRoofOpenings(IModelView m, Entity next)
    {
        var owned = RoofOpenings.Of(next).ToList();
        if (owned.Count == 0) return;
        // No shape from RoofTop means the roof is flat.
        var shape = RoofTop.ShapeOf(next, m) ?? throw new CommandException("The roof holds roof windows or dormers, which a flat roof cannot take; remove them first.");
        if (next.Str("shape") == "barrel") throw new CommandException("The roof holds roof windows or dormers, which a barrel roof cannot take yet; remove them first.");
        var notes = new List<string>();
        var placed = RoofOpenings.Place(next, shape, m, notes);
        // The first owned opening missing from the placement stops the reshape. Its own placement
        // note is preferred over the general message.
        var lost = owned.FirstOrDefault(o => placed.All(p => p.Opening.Id != o.Id));
        if (lost != null) throw new CommandException(notes.FirstOrDefault(d => d.Contains($"„{lost.Name}”")) ?? $"„{lost.Name}” would no longer sit on the roof; move or remove it first.");
    }

    /// <summary>Writes a roof's replaced openings at once, or refuses one that no longer fits and writes none of them.</summary>
    static void WriteRoofOpenings(ICommandContext ctx, Entity roof, JsonNode[] list, string checkId)
    {
        var attrs = roof.CloneAttrs();
        attrs["openings"] = new JsonArray(list);
        var next = roof.With(attrs: attrs);
        var shape = RoofTop.ShapeOf(next, ctx.Model) ?? throw new CommandException("A flat roof takes no roof windows or dormers.");
        var notes = new List<string>();
        // Only the opening named by checkId must still be placed. Other openings that fail to
        // place do not stop the write here.
        if (RoofOpenings.Place(next, shape, ctx.Model, notes).All(p => p.Opening.Id != checkId)) throw new CommandException(notes.FirstOrDefault(d => d.Contains($"„{RoofOpenings.Of(next).FirstOrDefault(o => o.Id == checkId)?.Name}”")) ?? "The opening does not fit on the roof.");
        ctx.Replace(next);
    }

    static JoinerySpec JoinerySpecOrThrow(JsonNode n) => JoinerySpec.From(n) ?? throw new CommandException("The type's configuration is missing or unreadable.");

    static JsonNode AddFill(ICommandContext ctx, JsonObject a, string kind)
    {
        var wall = Spatial.Require(ctx.Model, (string)a["wallId"], "IfcWall");
        Entity type;
        if ((string)a["typeId"] is string typeId)
        {
            type = ctx.Model.Get(typeId);
            if (type is not { Class: "IfcDoorType" or "IfcWindowType" }) throw new CommandException("There is no such door or window type.");
        }
        else type = Openings.EnsureType(ctx, kind);              // a click run carries no type id, so the default is made here
        // An explicit along wins. Otherwise it is taken from x and y, and a missing coordinate
        // counts as 0.
        var along = Json.Number(a["along"]) ?? Openings.AlongOf(wall, new(Json.Number(a["x"]) ?? 0, Json.Number(a["y"]) ?? 0));
        var fill = Openings.AddFill(ctx, wall, type, along, Json.Number(a["sill"]), Json.Number(a["width"]), Json.Number(a["height"]));
        // The fill is re-read after the hand flip, so the side flip works on the entity as the
        // first flip wrote it.
        if (a["flipHand"] is JsonValue hand && hand.TryGetValue<bool>(out var flipHand) && flipHand) { Openings.Flip(ctx, fill, "x"); fill = ctx.Model.Get(fill.Id); }
        if (a["flipSide"] is JsonValue side && side.TryGetValue<bool>(out var flipSide) && flipSide) Openings.Flip(ctx, fill, "y");
        return new JsonObject { ["id"] = fill.Id };
    }

    static IEnumerable<QuantitySet> FillQuantities(Entity fill, IModelView m, string set)
    {
        var spec = Openings.SpecOf(m, fill.Id);
        if (spec == null) yield break;
        /* A projecting bay counts its developed width. */
        var area = BayWindows.Projecting(spec) ? BayWindows.Developed(spec).Width * spec.Height : spec.Width * spec.Height;
        yield return new QuantitySet(set, [new("Width", spec.Width, "LENGTH"), new("Height", spec.Height, "LENGTH"), new("Area", area, "AREA")]);
        /* The arrangement's own measures, under their own heading, whatever the set is called. */
        var parts = Openings.DetailQuantities(m, fill).Select(q => new Quantity(q.Name, q.Value, q.Unit)).ToList();
        if (parts.Count > 0) yield return new QuantitySet("Zensaren_Details", parts);
        if (GarageDoors.Of(spec))
        {
            var items = new List<Quantity>();
            items.AddRange(GarageDoors.Quantities(spec).Select(q => new Quantity(q.Name, q.Value, q.Unit)));
            yield return new QuantitySet("Zensaren_GarageDoor", items);
        }
    }

    /// <summary>The path service, from the context's services.</summary>
    static IPathElements Paths(ICommandContext ctx) => ctx.Services.Get<IPathElements>();

    /// <summary>A path's corner style from its name.</summary>
    static JoinStyle? Style(JsonNode n) => Args.JoinStyle(n);

    /// <summary>A point from a command's object by its coordinate keys.</summary>
    static Vec2 P(JsonObject a, string x, string y) => Args.Point(a, x, y);
    /// <summary>The ids of an element argument.</summary>
    static IEnumerable<string> Ids(JsonObject a) => Args.Ids(a);

    /// <summary>Checks which stretch a layer extent is about against the element's kind: a wall's start, end, bottom or top, a floor's whole outline or one of its edges; only a floor's edge keeps its index.</summary>
    static void LayerExtentCheck(IModelView m, Entity e, int layer, string edge, ref int? index)
    {
        if (e.Class is "IfcWallType" or "IfcSlabType")
        {
            var layers = LayerSets.LayersOf(m, e.Id);
            if (layers.Count == 0) throw new CommandException("The type has no layers.");
            // Layers are counted from 0 here, but messages show them from 1.
            if (layer >= layers.Count) throw new CommandException($"The type has no layer {layer + 1}.");
            // Thicknesses at or below 1e-9 count as zero.
            if (layers[layer].Thickness <= 1e-9) throw new CommandException("A layer of no thickness has no body to extend.");
            if (e.Class == "IfcWallType" ? !LayerExtents.WallEdges.Contains(edge) : edge != "outline") throw new CommandException(e.Class == "IfcWallType" ? "A wall's layer extends at its start, end, bottom or top." : "A floor type's layer extends all round: one edge is a floor's own.");
            index = null;
            return;
        }
        if (e.Class is not ("IfcWall" or "IfcSlab")) throw new CommandException("Layer extents are for walls and floors and their types.");
        if (StoredBodies.Has(e) || e.Attrs["reference"] != null) throw new CommandException("A reference keeps its file's body: convert it to a native element first.");
        var bands = LayerSets.BandsOf(m, e.Id);
        // No bands and an empty band list are refused alike.
        if (bands == null || bands.Count <= 0) throw new CommandException("The element has no layers: give it a type with layers first.");
        if (!bands.Any(b => b.Index == layer)) throw new CommandException($"The element has no layer {layer + 1}.");
        var band = bands.First(b => b.Index == layer);
        if (band.To - band.From <= 1e-9) throw new CommandException("A layer of no thickness has no body to extend.");
        if (e.Class == "IfcWall")
        {
            if (!LayerExtents.WallEdges.Contains(edge)) throw new CommandException("A wall's layer extends at its start, end, bottom or top.");
            index = null;
        }
        else if (edge == "outline")
        {
            index = null;
        }
        else if (edge == "edge")
        {
            var n = Slabs.Corners(e).Count;
            // The index must be a whole edge from 0 to n-1. It is kept as given for the caller.
            if (index is not int i || i < 0 || i >= n) throw new CommandException($"Which edge? The floor's outline has {n}, from 0.");
        }
        else throw new CommandException("A floor's layer extends all round its outline or at one edge of it.");
    }

    /// <summary>Carries a floor's per-edge layer extents over to its new corners, or drops them when none remain.</summary>
    static void RemapExtents(Entity slab, JsonObject attrs, IReadOnlyList<Vec2> corners)
    {
        var old = LayerExtents.Of(slab);
        if (old == null || old.Count <= 0) return;
        // Per-edge extents are matched from the old corners to the new ones. A null result means
        // none survived, so the key is removed.
        var json = LayerExtents.ToJson(LayerExtents.RemapEdges(old, Slabs.Corners(slab), corners));
        if (json != null) attrs["layerExtents"] = json; else attrs.Remove("layerExtents");
    }

    /// <summary>A floor's or ceiling's outline, the corner edits' element: its own fitted rectangle or trace, or a room's.</summary>
    static (Entity Slab, IReadOnlyList<Vec2> Corners, double[] Rises) OutlineOf(ICommandContext ctx, JsonObject a)
    {
        var slab = ctx.Model.Get((string)a["id"] ?? "") ?? throw new CommandException("The element is not in the project.");
        // A floor opening counts only with its own contour and no stair, and a room only when it
        // is not automatic.
        if (slab.Class is not ("IfcSlab" or "ZensarenCeiling") && !(slab.Class == "IfcOpeningElement" && slab.Attrs["contour"] != null && slab.Str("stairId") == null) && !(slab.Class == "IfcSpace" && !slab.Bool("auto")) && !(slab.Class == "ZensarenBalcony" && slab.Attrs["contour"] != null)) throw new CommandException("Only a floor, a floor opening, a ceiling, a drawn room or a drawn balcony has its outline's edges bent and its corners rounded here.");
        if (StoredBodies.Has(slab) || slab.Attrs["reference"] != null) throw new CommandException("An element kept as it came from its file is not edited by its outline.");
        var corners = Slabs.Corners(slab);
        // Fewer than three corners cannot enclose an outline.
        if (corners.Count < 3) throw new CommandException("The element has no outline.");
        /* A hole's own outline, when the command names one. */
        if (OutlineHoles.Index(a, slab) is { } hole)
        {
            // A hole's corners and rises replace the outer outline's for this edit.
            var c = OutlineHoles.Of(slab)[hole];
            return (slab, c.Corners, c.Rises);
        }
        /* An elliptical edge has no pitch, bending or arc radius: fillets and chamfers keep to the straight ones. */
        var ellipses = Slabs.Ellipses(slab);
        // A rounding command (no rise) works on a corner, and corner i joins edge i-1 and edge i.
        // The previous edge wraps round: with 4 corners, index 0 also checks edge 3. A bend (with
        // a rise) checks only edge i.
        if (ellipses != null && Json.Number(a["index"]) is { } index && index >= 0 && index < corners.Count &&
            (ellipses[(int)index] != null || (a["rise"] == null && ellipses[(((int)index - 1) + corners.Count) % corners.Count] != null)))
            throw new CommandException("That edge runs along an ellipse: only a corner between two straight edges is rounded or cut, and an elliptical edge is not bent.");
        return (slab, corners, Slabs.Rises(slab));
    }

    static int Index(JsonObject a, int n)
    {
        // Fractions are refused, so 2.5 is not a corner index, and neither is anything outside 0
        // to n-1.
        if (Json.Number(a["index"]) is not { } v || v < 0 || v >= n || v != Math.Floor(v)) throw new CommandException($"Which corner? The outline has {n}, from 0.");
        return (int)v;
    }
}
