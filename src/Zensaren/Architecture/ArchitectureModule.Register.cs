/*
 * Registers the architecture module's element classes, geometry and quantity builders, services,
 * view marks and commands with the module registry, and carries out the commands that add and
 * change walls, floors, floor openings, roofs and opening tags. Each command reads a JsonObject of
 * arguments and checks it, throwing CommandException on bad input. It then adds or replaces
 * entities and relations through the command context. No relation ties a wall's top to the roof
 * over it, so the roof commands find the affected walls (WallsUnder) and replace them unchanged
 * (Redraw) so they are drawn again. Roof commands also make sure the covering, and for an unframed
 * roof the deck, exists as a project material.
 */
using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Ifc;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The architecture module: walls, floors, roofs, doors and windows, and their plan tags.</summary>
public sealed partial class ArchitectureModule
{
    /// <summary>
    /// The module's key and its display name.
    /// </summary>
    public string Id => "architecture";
    public string Name => "Architecture";

    /// <summary>A roof's fields, as a draft's attributes are checked against them.</summary>
    static ClassDescriptor? RoofClass { get; } = new("IfcRoof", "Roof",
    [
        new("shape", "Shape", "choice", Options: ["gable", "hip", "shed", "flat", "mansard", "barrel"]),
        new("pitch", "Pitch", "angle", 0, 80), new("overhang", "Overhang", "length", 0, 3), new("gableOverhang", "Gable overhang", "length", 0, 3),
        new("ridgeDirection", "Ridge", "choice", Options: ["auto", "x", "y"]), new("eaveOffset", "Eave offset", "length", -5, 5),
        new("covering", "Covering", "choice", Options: [.. RoofCatalog.Coverings.Select(c => c.Id)]), new("coveringMaterial", "Covering material", "text"),
        new("structure", "Structure", "choice", Options: Roof.Structures), new("rafterSection", "Rafters", "choice", Options: Roof.RafterSections),
        new("rafterSpacing", "Rafter spacing", "length", 0.3, 2), new("timberGrade", "Grade", "choice", Options: Roof.TimberGrades),
        new("gutterProfile", "Gutter", "choice", Options: ["half-round", "box"]), new("gutterMaterial", "Gutter material", "choice", Options: ["zinc_titanium", "copper", "painted", "steel"]),
        new("snowGuards", "Snow guards", "choice", Options: ["True", "False"]), new("shedFlip", "Flip the shed", "bool"),
        new("upperPitch", "Upper pitch", "angle", 0, 80), new("mansardInset", "Mansard inset", "length", 0.1, 10), new("rise", "Rise", "length", 0, 20),
        new("deckMaterial", "Deck", "text"),
        new("style", "Style", "text", ReadOnly: true),
    ], "#a0522d", "element");

    /// <summary>
    /// Declares the classes first, then the geometry and quantity builders for those class names,
    /// the services, the submodules and finally the commands.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor("IfcWall", "Wall", [new("height", "Height", "length", 0.1, 100), new("thickness", "Thickness", "length", 0.01, 5),
            new("baseOffset", "Base offset", "length", -100, 100), new("roofTop", "Top under roofs", "choice", Options: ["auto", "attach", "none"])], "#c9ced6", "element"));
        r.Class(new ClassDescriptor("IfcSlab", "Floor", [new("offset", "Offset", "length", -100, 100)], "#b8bcc4", "element"));
        r.Class(RoofClass!);
        r.Class(new ClassDescriptor("IfcDoor", "Door", [new("flipHand", "Hand flipped", "bool"), new("flipSide", "Side flipped", "bool")], "#8a6a4a", "element"));
        r.Class(new ClassDescriptor("IfcWindow", "Window", [new("flipHand", "Hand flipped", "bool"), new("flipSide", "Side flipped", "bool")], "#9cc7e6", "element"));
        // A wall kept as its file gave it has that body; one with no axis has none of its own.
        r.Geometry("IfcWall", (e, m, s) => StoredBodies.Has(e) ? StoredBodies.Geometry(e, m, s)
            : e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray ? Walls.Geometry(e, m, s) : null);
        // The same axis test as the geometry: a wall without both start and end arrays gets an
        // empty quantity list instead of going to Walls.Quantities.
        r.Quantities("IfcWall", (e, g, m) => e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray ? Walls.Quantities(e, g, m) : []);
        r.Geometry("IfcSlab", Slabs.Geometry);
        r.Quantities("IfcSlab", Slabs.Quantities);
        r.Geometry("IfcRoof", Roof.Geometry);
        r.Quantities("IfcRoof", Roof.Quantities);
        // Doors and windows take their quantities from FillQuantities under the named base
        // quantity set; the built geometry argument is not used.
        r.Quantities("IfcDoor", (e, g, m) => FillQuantities(e, m, "Qto_DoorBaseQuantities"));
        r.Quantities("IfcWindow", (e, g, m) => FillQuantities(e, m, "Qto_WindowBaseQuantities"));
        r.Geometry("IfcDoor", JoineryBodies.Geometry);
        r.Geometry("IfcWindow", JoineryBodies.Geometry);
        r.Service<IJoineryIfc>(new JoineryIfc());
        r.Service<IElementPlacement>(new WallPlacement());
        r.Service<IWallOpenings>(new WallOpenings());
        r.Service<IBuildUps>(new ElementBuildUps());
        r.Service<IPathElements>(new WallPaths());
        // The module itself supplies the view annotations, through Marks below.
        r.Service<IViewAnnotations>(this);
        // Stairs, stair rules, rooms and room finishes register into the same registry.
        Stairs.StairsModule.Register(r); Stairs.StairRuleSection.Register(r); Rooms.Register(r); RoomFinishes.Register(r);

        r.Command("addWall", "Add walls", AddWalls);
        r.Command("updateWall", "Change a wall", UpdateWall);
        r.Command("addFloor", "Add a floor", AddFloor);
        r.Command("updateFloor", "Change a floor", UpdateFloor);
        r.Command("addFloorOpening", "Add a floor opening", (ctx, a) =>
        {
            // The slab must exist and be an IfcSlab; Slabs.OutlineArg then reads the opening's
            // outline and arc rises from the points and arcs.
            var slab = Spatial.Require(ctx.Model, (string?)a["id"], "IfcSlab");
            var (outline, rises) = Slabs.OutlineArg(a["arcs"], Points(a), null, "An opening");
            var floor = Slabs.Contour(slab);
            // Each point of the opening's outline is tested against the floor's contour before the
            // opening is added.
            if (outline.Any(p => !Polygon2.Contains(floor, p))) throw new CommandException("The opening reaches outside the floor.");
            return new JsonObject { ["id"] = Slabs.AddOpening(ctx, slab, outline, rises).Id };
        });
        r.Command("addRoof", "Add a roof", AddRoof);
        r.Command("updateRoof", "Change a roof", UpdateRoof);
        r.Command("addDoor", "Add a door", (ctx, a) => AddFill(ctx, a, "door"));
        r.Command("addWindow", "Add a window", (ctx, a) => AddFill(ctx, a, "window"));
        r.Command("tagOpenings", "Tag doors and windows", (ctx, a) =>
        {
            // The view must exist and be a ZensarenView; a view with no kind counts as a plan, and
            // it must name a storey.
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") is { Class: "ZensarenView" } v ? v : throw new CommandException("Which view? (viewId)");
            if ((view.Str("kind") ?? "plan") != "plan" || view.Str("storeyId") is null) throw new CommandException("Doors and windows are tagged in a storey's plan.");
            return new JsonObject { ["tagged"] = OpeningMarkers.TagAll(ctx, view, (string?)a["doorType"], (string?)a["windowType"]) };
        });
    }

    /// <summary>
    /// Opening tags come first, then stair marks, then room finish marks.
    /// </summary>
    public IEnumerable<ViewMark> Marks(ViewContext c) => OpeningMarkers.Marks(c).Concat(Stairs.StairMarks.Marks(c)).Concat(RoomFinishes.Marks(c));

    /// <summary>
    /// Without a storeyId the project's first storey is used; a project with no storey fails.
    /// </summary>
    static string StoreyArg(IModelView m, JsonObject a) =>
        (string?)a["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey.");

    /// <summary><c>addWall {points | x1, y1, …, arcs?, closed?, storeyId?, typeId? | layers? | thickness?, height?,
    /// baseOffset?, join?, reference?}</c>: a wall along each stretch of the path, each joined to the next
    /// at the corner (and the last to the first when closed).</summary>
    static JsonNode AddWalls(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        var pts = Points(a);
        // Only a JSON boolean true closes the path; anything else leaves it open.
        bool closed = a["closed"] is JsonValue c && c.TryGetValue<bool>(out var yes) && yes;
        if (pts.Count < 2) throw new CommandException("A wall runs between two points at least.");
        var storey = StoreyArg(m, a);
        Entity? type = null;
        // A typeId takes priority over layers; with neither, the walls have no type.
        if ((string?)a["typeId"] is { } typeId) type = Spatial.Require(m, typeId, "IfcWallType");
        else if (a["layers"] is JsonArray)
        {
            var layers = LayersArg(a);
            LayerSets.Validate(layers, "A wall type");
            // The type is named after its core layer, or the thickest layer where no layer is
            // marked core, unless typeName is given.
            var core = layers.FirstOrDefault(l => l.Core) ?? layers.MaxBy(l => l.Thickness)!;
            type = new Entity(ctx.NewId(), "IfcWallType", (string?)a["typeName"] ?? $"{core.Material} wall {LayerSets.Millimetres(layers.Sum(l => l.Thickness))}", [], "STANDARD");
            ctx.Add(type);
            LayerSets.Attach(ctx, type, layers);
        }
        var style = Style(a["join"]) ?? JoinStyle.Standard;
        // An open path of 4 points gives 3 walls; a closed one gives 4, the last running from the
        // fourth point back to the first through the modulo below.
        int n = closed ? pts.Count : pts.Count - 1;
        var ids = new List<string>();
        for (int i = 0; i < n; i++)
        {
            Vec2 p = pts[i], q = pts[(i + 1) % pts.Count];
            // MinLength is in metres, shown here in whole centimetres.
            if ((q - p).Length < Walls.MinLength) throw new CommandException($"Wall {i + 1} is shorter than {Walls.MinLength * 100:0} cm.");
            var attrs = new JsonObject { ["start"] = new JsonArray(p.X, p.Y), ["end"] = new JsonArray(q.X, q.Y) };
            // A stretch with a rise is an arc over it (see PathCurve).
            if (a["arcs"] is JsonArray arcs && i < arcs.Count && Json.Number(arcs[i]) is { } rise && rise != 0)
            {
                // A rise of half the chord is a semicircle, the largest arc allowed; a 4 m wall
                // takes a rise of at most 2 m, with 1e-9 of tolerance for rounding.
                if (Math.Abs(rise) > (q - p).Length / 2 + 1e-9) throw new CommandException($"Wall {i + 1}'s arc rises at most half its chord.");
                attrs["arc"] = rise;
            }
            // Only numeric values are copied, so a missing or non-numeric height, thickness or
            // base offset leaves that attribute off the wall.
            foreach (var key in new[] { "height", "thickness", "baseOffset" })
                if (Json.Number(a[key]) is { } v) attrs[key] = v;
            // The thickness is checked before this wall is added, and a zero or negative value
            // fails.
            if (Json.Number(a["thickness"]) is <= 0) throw new CommandException("A wall's thickness is above zero.");
            // The name is the given one, else the type's name, else "Wall".
            var wall = new Entity(ctx.NewId(), "IfcWall", (string?)a["name"] ?? type?.Name ?? "Wall", attrs, "STANDARD");
            ctx.Add(wall);
            Spatial.Contain(ctx, storey, wall.Id);
            if (type is not null)
            {
                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelDefinesByType", type.Id, [wall.Id]));
                LayerSets.LayOut(ctx, wall, type, "AXIS2", (_, _) => 0, false);
            }
            ids.Add(wall.Id);
        }
        // Each join links wall i's end to wall i+1's start. An open path of 3 walls gets 2 joins.
        // A closed path of 3 or more walls also joins the last to the first, so a closed triangle
        // gets 3 joins. A closed path of 2 points makes 2 walls with one join.
        if (Paths(ctx) is not null)
            for (int i = 0; i + 1 < ids.Count || closed && ids.Count > 2 && i < ids.Count; i++)
                ctx.AddRelation(Joins.Make(ctx, ids[i], "ATEND", ids[(i + 1) % ids.Count], "ATSTART", style));
        // The reference is applied once every wall and join exists, and each wall is read again
        // from the model.
        if ((string?)a["reference"] is { } reference)
            foreach (var id in ids) WallReference.Apply(ctx, ctx.Model.Get(id)!, reference);
        return new JsonObject { ["ids"] = new JsonArray([.. ids.Select(x => (JsonNode)x)]) };
    }

    /// <summary>
    /// Each layer must be an object. A missing material becomes an empty string and a missing
    /// thickness NaN, not a default; for walls, LayerSets.Validate then checks the layers.
    /// </summary>
    static IReadOnlyList<LayerSpec> LayersArg(JsonObject a) =>
        a["layers"] is JsonArray layers
            ? [.. layers.Select(l => l as JsonObject ?? throw new CommandException("A layer is {material, thickness, core?}."))
                .Select(l => new LayerSpec((string?)l["material"] ?? "", Json.Number(l["thickness"]) ?? double.NaN, (bool?)l["core"] ?? false))]
            : throw new CommandException("Which layers? [{material, thickness, core?}, …]");

    /// <summary><c>updateWall {id, start?, end?, height?, thickness?, baseOffset?, roofTop?, roofIds?}</c>.</summary>
    static JsonNode? UpdateWall(ICommandContext ctx, JsonObject a)
    {
        var wall = Spatial.Require(ctx.Model, (string?)a["id"], "IfcWall");
        // Changes go to a copy of the attributes, and the stored wall stays as it is until
        // Replace.
        var attrs = wall.CloneAttrs();
        foreach (var key in new[] { "start", "end" })
            if (a[key] is { } p) { var v = Args.PointOf(p); attrs[key] = new JsonArray(v.X, v.Y); }
        foreach (var key in new[] { "height", "thickness", "baseOffset" })
            if (a.ContainsKey(key))
            {
                // A key given as null removes the attribute. The base offset may be zero or
                // negative; height and thickness must be above zero.
                if (a[key] is null) attrs.Remove(key);
                else if (Json.Number(a[key]) is { } v && (key == "baseOffset" || v > 0)) attrs[key] = v;
                else throw new CommandException($"A wall's {key} is a number above zero.");
            }
        if ((string?)a["roofTop"] is { } mode)
        {
            if (mode is not ("auto" or "attach" or "none")) throw new CommandException("A wall's top under roofs is auto, attach or none.");
            attrs["roofTop"] = mode;
        }
        // A deep clone, because a JsonNode can belong to only one parent and the argument already
        // holds roofIds.
        if (a["roofIds"] is JsonArray roofIds) attrs["roofIds"] = roofIds.DeepClone();
        var next = wall.With(attrs: attrs);
        // The length is checked on the resulting wall, so moving one end onto the other is
        // refused.
        if ((Walls.End(next) - Walls.Start(next)).Length < Walls.MinLength) throw new CommandException("The wall would have no length.");
        ctx.Replace(next);
        return null;
    }

    /// <summary><c>addFloor {points, arcs?, storeyId?, offset?, typeId? | layers?, name?}</c>.</summary>
    static JsonNode AddFloor(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        var (outline, rises) = Slabs.OutlineArg(a["arcs"], Points(a));
        // A typeId takes priority over layers; with neither, the floor is added without a type.
        Entity? type = (string?)a["typeId"] is { } typeId ? Spatial.Require(m, typeId, "IfcSlabType")
            : a["layers"] is JsonArray ? Slabs.CreateType(ctx, (string?)a["typeName"], LayersArg(a)) : null;
        // A missing offset means 0.
        var slab = Slabs.Add(ctx, StoreyArg(m, a), outline, Json.Number(a["offset"]) ?? 0, type, rises);
        return new JsonObject { ["id"] = slab.Id };
    }

    /// <summary><c>updateFloor {id, points?, arcs?, offset?, typeId?, layers?, name?}</c>: a new outline,
    /// level, type, or the layers of its type.</summary>
    static JsonNode? UpdateFloor(ICommandContext ctx, JsonObject a)
    {
        var slab = Spatial.Require(ctx.Model, (string?)a["id"], "IfcSlab");
        var attrs = slab.CloneAttrs();
        // The outline is rebuilt only when points are given, either as an array or as x1, y1, ….
        if (a["points"] != null || a["x1"] != null)
        {
            var (outline, rises) = Slabs.OutlineArg(a["arcs"], Points(a), slab);
            Slabs.SetOutline(attrs, outline, rises);
            RemapExtents(slab, attrs, outline);
        }
        // An offset key given as null or a non-number fails; it is never removed.
        if (a.ContainsKey("offset")) attrs["offset"] = Json.Number(a["offset"]) ?? throw new CommandException("A floor's offset is a number.");
        // The slab is replaced first, and the type steps below read it again from the model so
        // they see the new attributes.
        ctx.Replace(slab.With(attrs: attrs));
        if ((string?)a["typeId"] is { } typeId) Slabs.SetType(ctx, ctx.Model.Get(slab.Id)!, Spatial.Require(ctx.Model, typeId, "IfcSlabType"));
        if (a["layers"] is JsonArray || a["name"] is not null)
        {
            // Renaming or relayering changes the floor's existing type, so a floor without a type
            // fails here.
            var type = ctx.Model.RelatingOf(slab.Id, "IfcRelDefinesByType") ?? throw new CommandException("The floor has no type.");
            Slabs.UpdateType(ctx, type, (string?)a["name"], a["layers"] is JsonArray ? LayersArg(a) : null);
        }
        return null;
    }

    /// <summary><c>addRoof {points, storeyId?, style?, attrs?, edges?, name?}</c>: a roof of the style
    /// (gable where none is given) over the outline.</summary>
    static JsonNode AddRoof(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        // The outline is checked before the style is looked up.
        var contour = Slabs.CheckContour(Points(a));
        var key = (string?)a["style"] ?? "gable";
        var style = RoofCatalog.StyleOf(key);
        // The key must name a catalog style or one of the project's styles. A project style starts
        // from the first catalog style's attributes, and RoofDraft then applies the arguments that
        // carry the key.
        if (style is null && ProjectRoofStyles.Of(m, key) is null) throw new CommandException($"There is no roof style „{key}”.");
        var attrs = Roof.Attrs(style ?? RoofCatalog.Styles[0], contour);
        // The arguments are cloned so that setting the style does not change the caller's object.
        var args = (JsonObject)a.DeepClone();
        args["style"] = key;
        var roof = RoofDraft(m, new Entity(ctx.NewId(), "IfcRoof", (string?)a["name"] ?? "Roof", attrs), args);
        // The draft is checked before anything is added, so a refused roof leaves the model as it
        // was.
        CheckRoof(m, roof);
        ctx.Add(roof);
        Spatial.Contain(ctx, StoreyArg(m, a), roof.Id);
        EnsureCoverings(ctx, roof);
        // The walls under the roof are found once the roof is in the model and contained in its
        // storey.
        Redraw(ctx, WallsUnder(ctx.Model, roof.Id));
        return new JsonObject { ["id"] = roof.Id };
    }

    /// <summary>The walls whose top follows the roof (WallTops): no relation links them to it, so a
    /// change of the roof draws them again by changing them too.</summary>
    static IEnumerable<string> WallsUnder(IModelView m, string roofId) => m.OfClass("IfcWall").Where(w => (w.Str("roofTop") ?? "auto") switch
        { "none" => false, "attach" => true, _ => RoofTop.RoofsOver(w.Id, m).Any(r => r.Id == roofId) }).Select(w => w.Id);

    static void Redraw(ICommandContext ctx, IEnumerable<string> ids)
    {
        // ToList takes the ids before any replace, because the ids may come lazily from a query
        // over the model that the replaces change; Distinct redraws a wall listed twice only once.
        foreach (var id in ids.Distinct().ToList()) ctx.Replace(ctx.Model.Get(id)!);
    }

    /// <summary><c>updateRoof {id, style?, attrs?, points?, edges?, openings?}</c>: a new style, fields,
    /// outline or edges; openings (roof windows: {name, x, y, width?, height?}) replace the roof's.</summary>
    static JsonNode? UpdateRoof(ICommandContext ctx, JsonObject a)
    {
        var roof = Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoof");
        // The walls under the roof before the change are taken eagerly, so walls that are no
        // longer under it are drawn again as well.
        var under = WallsUnder(ctx.Model, roof.Id).ToList();
        var next = RoofDraft(ctx.Model, roof, a);
        CheckRoof(ctx.Model, next);
        if (a["openings"] is JsonArray list)
        {
            // Each opening must be an object.
            var given = list.Select((o, i) => o is JsonObject one ? one : throw new CommandException("A roof opening is {name, x, y, width?, height?}.")).ToList();
            var written = given.Select((o, i) =>
            {
                var c = (JsonObject)o.DeepClone();
                // Openings without an id are numbered by position (o1, o2, …), and a missing kind
                // means a window.
                c["id"] ??= $"o{i + 1}";
                c["kind"] ??= "window";
                return c;
            }).ToArray();
            // An empty list removes the roof's openings attribute.
            if (written.Length == 0) { var none = next.CloneAttrs(); none.Remove("openings"); next = next.With(attrs: none); }
            ctx.Replace(next);
            // For each opening, WriteRoofOpenings gets the roof as now stored, a fresh clone of
            // the whole list and that opening's id.
            foreach (var o in written) WriteRoofOpenings(ctx, ctx.Model.Get(roof.Id)!, [.. written.Select(x => x!.DeepClone())], (string)o["id"]!);
        }
        else
        {
            // Without a new list, the roof's present openings are checked against the changed
            // roof.
            CheckRoofOpenings(ctx.Model, next);
            ctx.Replace(next);
        }
        // Read again, because the replace and the opening writes have changed the stored roof.
        EnsureCoverings(ctx, ctx.Model.Get(roof.Id)!);
        Redraw(ctx, under.Concat(WallsUnder(ctx.Model, roof.Id)));
        return null;
    }

    /// <summary>The roof's covering as a material of the project, so it is measured.</summary>
    static void EnsureCoverings(ICommandContext ctx, Entity roof)
    {
        // The covering is looked up from the roof's covering attribute, and its color goes to the
        // material.
        var covering = RoofCatalog.CoveringOf(roof.Str("covering"));
        Materials.Ensure(ctx, RoofCoverings.NameOf(roof), covering.Color);
        // An unframed roof's body is its deck, measured by its material too.
        if (Roof.Resolve(roof, ctx.Model) is { Framed: false }) Materials.Ensure(ctx, RoofCoverings.DeckNameOf(roof), "#c8a27a");
    }
}
