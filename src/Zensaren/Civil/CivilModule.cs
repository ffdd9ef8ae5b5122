/*
 * Registers the civil classes with the module registry: terrain, earthwork, path, retaining wall,
 * planting, entourage and entourage kind. For each it registers field descriptors, geometry and
 * quantity builders, services, catalogs and editing commands, and it also draws plan-view marks
 * for terrains and orthophotos. Each command reads a JSON argument object and rejects bad input
 * with a CommandException. It then writes through the command context, either adding a new entity
 * or replacing an entity with a changed clone of its attributes. The three corner commands share
 * one path: OutlineOf picks the outline, CornerIndex checks the corner, an ArcOutline operation
 * reshapes it, and ReplaceOutline stores it. Marks yields one mark per visible orthophoto and one
 * per visible terrain in a plan view.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Implements both the module contract and the annotation contract, and Register hands this same
/// instance to the registry as its IViewAnnotations service, which is how Marks gets called.
/// </summary>
public sealed class CivilModule : IZensarenModule, IViewAnnotations
{
    public string Id => "civil";
    public string Name => "Civil";

    /// <summary>
    /// A null id is looked up as an empty id instead of failing at once. The property pattern also
    /// fails on a null result, so a missing entity and an entity of another class both give the
    /// same "no such terrain" error.
    /// </summary>
    private static Entity Terrain(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        if (e is not { Class: "IfcGeographicElement" }) throw new CommandException("There is no such terrain.");
        return e;
    }

    /// A terrain's points, two ways: the points themselves, or a survey file's text that they're read from.
    private static List<Vec3> PointsOf(JsonObject a)
    {
        // When both survey text and a points array are given, the text wins and the array is
        // ignored.
        var text = (string?)a["text"];
        if (text != null) return Tin.ParseSurveyPoints(text);
        if (a["points"] is JsonArray arr) return PointLists.Xyz(arr, true);
        throw new CommandException("A terrain needs points: [[x, y, z], …] or a survey file's text.");
    }

    /// The outline an edit writes, however it's drawn: either one the whole way round, or a hole's alone.
    private static (Entity E, string Key, string ArcsKey, List<Vec2> Corners, double[]? Rises) OutlineOf(
        ICommandContext ctx, JsonObject a)
    {
        // The element must exist. Its class and the ditch test then decide which attribute pair
        // holds the outline being edited.
        var e = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("The element is not in the project.");
        var ditch = e.Class == "IfcEarthworksCut" && Ditches.Is(e);
        // An earthworks cut that is not a ditch edits its "contour" with "arcs". Anything else, a
        // ditch included, goes to the terrain test and edits "parcel" with "parcelArcs" or is
        // refused.
        var (key, arcsKey) = e.Class is "IfcEarthworksCut" && !ditch
            ? ("contour", "arcs")
            : Terrains.IsTerrain(e)
                ? ("parcel", "parcelArcs")
                : throw new CommandException("Only a platform or a terrain's parcel has its outline's edges bent and its corners rounded here.");

        // The whole outline must have at least three corners, even when the edit is aimed at one
        // of its holes.
        var whole = Zensaren.Platform.ArcOutline.CornersOf(e, key);
        if (whole.Count < 3) throw new CommandException(key == "parcel" ? "The terrain has no parcel." : "The platform has no outline.");

        // Only a platform outline can carry holes, so a parcel edit never looks for a hole index.
        if (key == "contour")
        {
            // When the arguments name a hole, the key becomes "hole:" plus its index, for example
            // "hole:2", and ReplaceOutline parses the index back from that key. The returned
            // corners and rises are then the hole's own, not the outer outline's.
            var hole = Zensaren.Platform.OutlineHoles.Index(a, e);
            if (hole is { } i)
            {
                var h = Zensaren.Platform.OutlineHoles.Of(e)[i];
                return (e, "hole:" + i, arcsKey, h.Corners.ToList(), h.Rises);
            }
        }
        // With no hole named, the result is the outer outline with the rises read from its arcs
        // attribute.
        return (e, key, arcsKey, whole, Zensaren.Platform.ArcOutline.RisesOf(e, key, arcsKey));
    }

    private static int CornerIndex(JsonObject a, int n)
    {
        // The index must be a whole number from 0 to n − 1. With n = 4, an index of 2 is accepted,
        // while 2.5, 4 and −1 are all rejected with a message that gives the corner count.
        if (Json.Number(a["index"]) is not { } i || i < 0 || i >= n || i != Math.Floor(i)) throw new CommandException($"Which corner? The outline has {n}, from 0.");
        return (int)i;
    }

    private static void ReplaceOutline(
        ICommandContext ctx, Entity e, string key, string arcsKey,
        IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises)
    {
        // A hole edit goes straight to OutlineHoles.Replaced with the index parsed from after
        // "hole:", and it skips the ArcOutline.Check validation used for outer outlines.
        if (key.StartsWith("hole:", StringComparison.Ordinal))
        {
            ctx.Replace(e.With(attrs: Zensaren.Platform.OutlineHoles.Replaced(
                e, int.Parse(key[5..], System.Globalization.CultureInfo.InvariantCulture), corners, rises)));
            return;
        }
        // Check validates the corners and rises and returns the versions to store. The label only
        // names the outline in its error messages.
        var (built, builtRises) = Zensaren.Platform.ArcOutline.Check(corners, rises, key == "parcel" ? "A parcel" : "A platform");
        var attrs = e.CloneAttrs();
        attrs[key] = Terrains.ContourJson(built);
        Zensaren.Platform.ArcOutline.Write(attrs, builtRises, arcsKey);
        // After a platform's contour is rewritten, OutlineHoles.Apply is called with an empty
        // argument object, in the same way updatePlatform calls it with its own arguments whenever
        // the outline changes.
        if (key == "contour") Zensaren.Platform.OutlineHoles.Apply(attrs, new JsonObject());
        ctx.Replace(e.With(attrs: attrs));
    }

    public void Register(IModuleRegistry r)
    {
        // Registers the terrain datum service that storeys consult, apart from the class
        // descriptors below.
        r.Service<IStoreyDatum>(new TerrainDatum());
        // The field keys here match the attribute names that addTerrain and updateTerrain write:
        // datum, interval, majorEvery, depth and analysis.
        r.Class(new ClassDescriptor("IfcGeographicElement", "Terrain", new[]
        {
            new FieldDescriptor("datum", "Datum (±0.00 =)", "length"),
            new FieldDescriptor("interval", "Contour interval", "length", Min: Terrains.MinInterval),
            new FieldDescriptor("majorEvery", "Major contour every", "number", Min: 1, Max: 100),
            new FieldDescriptor("depth", "Depth below the lowest point", "length", Min: 0.1),
            new FieldDescriptor("analysis", "Analysis", "choice", Options: Analysis.Kinds),
        }, Color: "#7a9a5a", Group: "element"));
        r.Class(new ClassDescriptor("IfcEarthworksCut", "Earthwork", new[]
        {
            new FieldDescriptor("elevation", "Elevation (platform)", "length"),
            new FieldDescriptor("depth", "Depth under the ground (ditch)", "length", Min: 0.05),
            new FieldDescriptor("bottomWidth", "Bottom width (ditch)", "length", Min: 0.05),
            new FieldDescriptor("slope", "Side slope 1:n (ditch)", "number", Min: 0, Max: 10),
        }, Color: "#b39b72", Group: "element"));
        // Fields are tied to the "template" attribute. Width and the kerb fields carry "!road",
        // and lane width carries "road".
        r.Class(new ClassDescriptor("IfcPavement", "Path", new[]
        {
            new FieldDescriptor("width", "Width", "length", 0.2, When: FieldDescriptor.When("template", "!road")),
            new FieldDescriptor("laneWidth", "Lane width", "length", 1.0, 6.0, When: FieldDescriptor.When("template", "road")),
            new FieldDescriptor("surfaceThickness", "Surface course", "length", 0),
            new FieldDescriptor("baseThickness", "Base course", "length", 0),
            new FieldDescriptor("kerb", "Kerbs", "bool", When: FieldDescriptor.When("template", "!road")),
            new FieldDescriptor("kerbHeight", "Kerb height", "length", 0.02, When: FieldDescriptor.When("template", "!road")),
            new FieldDescriptor("kerbWidth", "Kerb width", "length", 0.02, When: FieldDescriptor.When("template", "!road")),
        }, Color: "#b8ad9c", Group: "element"));
        r.Class(new ClassDescriptor("ZensarenRetainingWall", "Retaining wall", new[]
        {
            new FieldDescriptor("thickness", "Thickness", "length", 0.1),
            new FieldDescriptor("height", "Height over the high ground", "length", 0),
            new FieldDescriptor("topElevation", "Crown elevation (fixed)", "length"),
            new FieldDescriptor("embed", "Embedment under the low ground", "length", 0),
            new FieldDescriptor("footingWidth", "Footing width", "length", 0.1),
            new FieldDescriptor("footingThickness", "Footing thickness", "length", 0),
            new FieldDescriptor("side", "High ground on the", "choice", Options: new[] { "left", "right" }),
        }, Color: "#a8a8a8", Group: "element"));
        r.Class(new ClassDescriptor("ZensarenPlanting", "Planting", new[]
        {
            new FieldDescriptor("density", "Plants per 100 m²", "number", 0.1, 500),
            new FieldDescriptor("seed", "Seed", "number", 0, 1e9),
        }, Color: "#5a9440", Group: "element"));
        r.Class(new ClassDescriptor("ZensarenEntourage", "Entourage", new[]
        {
            new FieldDescriptor("kind", "Kind", "text"),
            new FieldDescriptor("rotation", "Rotation (°)", "number"),
            new FieldDescriptor("height", "Height", "length", 0.3, 6.0),
            new FieldDescriptor("offset", "Above the ground", "length"),
            new FieldDescriptor("color", "Colour", "color"),
        }, Color: "#9aa3ad", Group: "element"));
        r.Class(new ClassDescriptor("ZensarenEntourageKind", "Entourage kind", new[]
        {
            new FieldDescriptor("image", "Picture", "text", Drilldown: true),
            new FieldDescriptor("height", "Height", "length", 0.2, 10.0),
            new FieldDescriptor("width", "Width", "length", 0.1, 10.0),
            new FieldDescriptor("category", "Group", "choice", Options: Entourage.Categories),
        }, Color: "#9aa3ad", Group: "type"));
        // The geometry lambdas below drop the registry's third argument and pass only the entity
        // and the model.
        r.Geometry("IfcGeographicElement", Terrains.Geometry);
        r.Quantities("IfcGeographicElement", Terrains.Quantities);
        r.Geometry("IfcPavement", (e, m, _) => Paths.Geometry(e, m));
        r.Quantities("IfcPavement", Paths.Quantities);
        r.Geometry("ZensarenRetainingWall", (e, m, _) => RetainingWalls.Geometry(e, m));
        r.Quantities("ZensarenRetainingWall", RetainingWalls.Quantities);
        LineworkElements.Register(r);
        Zensaren.Structure.LineworkConverters.Register(r);
        r.Geometry("ZensarenPlanting", (e, m, _) => Plantings.Geometry(e, m));
        r.Quantities("ZensarenPlanting", Plantings.Quantities);
        r.Geometry("ZensarenEntourage", (e, m, _) => Entourage.Geometry(e, m));
        Entourage.Register(r);
        r.Service<IDeletion>(new KindDeletion());
        r.Service<IElementUpdate>(new KindUpdate());
        r.Service<IViewAnnotations>(this);
        r.Service<IGround>(new Ground());
        r.Service<IScheduleSource>(new PlantingSchedule());
        PlantingSchedule.RegisterTemplate(r);
        r.Service<IScheduleSource>(new ParcelCoordinates());
        r.Service<ISectionPaths>(new CivilSectionPaths());
        r.Service<IArrayPaths>(new CivilArrayPaths());
        r.Service<IPolylinePieces>(new CorridorPieces());
        // Two IOutlinePieces services are registered, one for platforms and one for parcels,
        // matching the two outline kinds that OutlineOf edits.
        r.Service<IOutlinePieces>(new PlatformPieces());
        r.Service<IOutlinePieces>(new ParcelPieces());
        r.Catalog("plants", Plantings.SpeciesJson(Plantings.Catalog));
        r.Catalog("entourage", new JsonArray(Entourage.Kinds.Select(k =>
            new JsonObject { ["key"] = k.Key, ["label"] = k.Label, ["category"] = k.Category, ["height"] = k.Height, ["color"] = k.Color }).ToArray()));
        // Each sculpt kind is cast to JsonNode? so that the array fits the JsonArray constructor.
        r.Catalog("sculptKinds", new JsonArray(
            SculptDab.Kinds.Select(k => (JsonNode?)k).ToArray()));
        SiteCommands.Register(r);
        GeoImportCommands.Register(r);
        CorridorCommands.Register(r);

        r.Command("addTerrain", "Terrain", (ctx, a) =>
        {
            var m = ctx.Model;
            // With no storey given, the terrain goes into the project's first storey. A project
            // with no storeys is refused.
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey.");
            var pts = PointsOf(a);
            // The count check comes before the span check so that two points get the clearer
            // message. Tin.Spans then rejects three or more points that lie on one line.
            if (pts.Count < 3) throw new CommandException("The terrain needs at least three points.");
            if (!Tin.Spans(pts)) throw new CommandException("The terrain needs at least three points that are not in a line.");
            var name = ((string?)a["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) name = "Terrain";
            // Every terrain made here shares one "Earth" material, which Materials.Ensure creates
            // on first use.
            var material = Materials.Ensure(ctx, "Earth", "#7a9a5a");
            // Defaults when an argument is missing are datum 0, interval 0.5, major contour every
            // 5 and depth 2. The interval passes through Terrains.Interval before the 0.5 fallback
            // is used.
            var attrs = new JsonObject
            {
                ["points"] = Terrains.PointsJson(pts),
                ["datum"] = Json.Number(a["datum"]) ?? 0,
                ["interval"] = Terrains.Interval(Json.Number(a["interval"])) ?? 0.5,
                ["majorEvery"] = Json.Number(a["majorEvery"]) ?? 5,
                ["depth"] = Json.Number(a["depth"]) ?? 2,
                ["material"] = material.Id,
            };
            var e = new Entity(ctx.NewId(), "IfcGeographicElement", name!, attrs, "TERRAIN");
            ctx.Add(e);
            Spatial.Contain(ctx, storeyId, e.Id);
            // Returns the new id and how many points were parsed, which can be more than the three
            // the checks require.
            return new JsonObject { ["id"] = e.Id, ["points"] = pts.Count };
        });

        r.Command("updateTerrain", "Change terrain", (ctx, a) =>
        {
            var e = Terrain(ctx.Model, (string?)a["id"]);
            var attrs = e.CloneAttrs();
            // Points are replaced only when points or survey text are supplied. Unlike addTerrain
            // there is no separate count check here, so Tin.Spans is the only test.
            if (a["points"] != null || a["text"] != null)
            {
                var pts = PointsOf(a);
                if (!Tin.Spans(pts)) throw new CommandException("The terrain needs at least three points that are not in a line.");
                attrs["points"] = Terrains.PointsJson(pts);
            }
            // Only the numeric keys that are present change. An interval is normalised through
            // Terrains.Interval, just as in addTerrain.
            foreach (var key in new[] { "datum", "interval", "majorEvery", "depth" })
                if (Json.Number(a[key]) is { } v) attrs[key] = key == "interval" ? Terrains.Interval(v) : v;
            if ((string?)a["analysis"] is { } kind)
            {
                if (!Analysis.Kinds.Contains(kind)) throw new CommandException("An analysis shows slopes, cut and fill, or elevations; or none.");
                // "none" removes the attribute rather than storing it, and it reaches this branch
                // only because Analysis.Kinds contains it.
                if (kind == "none") attrs.Remove("analysis");
                else attrs["analysis"] = kind;
            }
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Command("importLandXml", "Terrain from LandXML", (ctx, a) =>
        {
            var m = ctx.Model;
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey.");
            // Survey text is required. An empty surface list is refused before any material or
            // entity is created.
            var surfaces = LandXml.Surfaces((string?)a["text"] ?? throw new CommandException("Which file?"));
            if (surfaces.Count == 0) throw new CommandException("The file has no surface with points.");
            var material = Materials.Ensure(ctx, "Earth", "#7a9a5a");
            var ids = new JsonArray();
            // Surfaces whose points do not span a plane are skipped without error, so the returned
            // id list can be empty even though the file held surfaces.
            foreach (var s in surfaces.Where(s => Tin.Spans(s.Points)))
            {
                // Apart from datum, an imported terrain always gets the fixed defaults and ignores
                // any interval, majorEvery or depth arguments.
                var attrs = new JsonObject
                {
                    ["points"] = Terrains.PointsJson(s.Points),
                    ["datum"] = Json.Number(a["datum"]) ?? 0,
                    ["interval"] = 0.5,
                    ["majorEvery"] = 5,
                    ["depth"] = 2,
                    ["material"] = material.Id,
                };
                var e = new Entity(ctx.NewId(), "IfcGeographicElement", s.Name, attrs, "TERRAIN");
                ctx.Add(e);
                Spatial.Contain(ctx, storeyId, e.Id);
                ids.Add(e.Id);
            }
            return new JsonObject { ["ids"] = ids };
        });

        r.Command("setBreakline", "Breakline", (ctx, a) =>
        {
            var e = Terrain(ctx.Model, (string?)a["id"]);
            // Existing breaklines are deep-cloned because a JsonNode can belong to only one
            // parent, and the list is placed into a new array further down.
            var lines = (e.Attrs["breaklines"] as JsonArray)?.Select(x => x!.DeepClone()).ToList() ?? new List<JsonNode?>();
            // A remove argument deletes by index and ignores any points. A fractional index is
            // truncated by the cast, so 1.7 removes breakline 1.
            if (Json.Number(a["remove"]) is { } i)
            {
                if (i < 0 || i >= lines.Count) throw new CommandException("There is no such breakline.");
                lines.RemoveAt((int)i);
            }
            else
            {
                // Only the points argument is wrapped for PointsOf, so a breakline never reads
                // survey text. The clone keeps the argument node free of a second parent.
                var pts = PointsOf(new JsonObject { ["points"] = a["points"]?.DeepClone() });
                if (pts.Count < 2) throw new CommandException("A breakline needs two points at least.");
                lines.Add(Terrains.PointsJson(pts));
            }
            var attrs = e.CloneAttrs();
            // Removing the last breakline drops the attribute instead of storing an empty array.
            if (lines.Count > 0) attrs["breaklines"] = new JsonArray(lines.ToArray());
            else attrs.Remove("breaklines");
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Command("addPlatform", "Platform", (ctx, a) =>
        {
            var m = ctx.Model;
            // Without a terrainId the first terrain in the model is used, and Terrain then refuses
            // when there is none.
            var terrainId = (string?)a["terrainId"] ?? m.OfClass("IfcGeographicElement").FirstOrDefault()?.Id;
            var terrain = Terrain(m, terrainId);
            var (outline, arcs) = Terrains.OutlineArg(a, null, "A platform");
            // Without a given elevation, the terrain is sampled at the average of the outline's
            // vertices, not its area centroid; a square from (0,0) to (10,10) samples (5,5). If
            // the terrain gives no elevation there, 0 is used.
            var elevation = Json.Number(a["elevation"]) ?? Terrains.Of(terrain).ElevationAt(outline.Average(p => p.X), outline.Average(p => p.Y)) ?? 0;
            // The default name numbers the platform after those already on this terrain, so a
            // terrain with two pads gets "Platform 3".
            var num = Terrains.Pads(ctx.Model, terrain.Id).Count() + 1;
            // The elevation is rounded to three decimals both when stored and when returned.
            var attrs = new JsonObject { ["contour"] = Terrains.ContourJson(outline), ["elevation"] = Math.Round(elevation, 3) };
            Zensaren.Platform.ArcOutline.Write(attrs, arcs);
            if (a["holes"] != null) Zensaren.Platform.OutlineHoles.Apply(attrs, a);
            var e = new Entity(ctx.NewId(), "IfcEarthworksCut", (((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : $"Platform {num}"), attrs, "USERDEFINED");
            ctx.Add(e);
            // The void relation links the platform to its terrain, and Terrains.Pads later uses it
            // to find the platform.
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", terrain.Id, new[] { e.Id }));
            return new JsonObject { ["id"] = e.Id, ["elevation"] = Math.Round(elevation, 3) };
        });

        r.Command("updatePlatform", "Change platform", (ctx, a) =>
        {
            var e = Spatial.Require(ctx.Model, (string?)a["id"], "IfcEarthworksCut");
            var attrs = e.CloneAttrs();
            if (a["points"] != null || a["x1"] != null)
            {
                // The platform's existing rises are handed to OutlineArg, so edge arcs can carry
                // over when only the corners are given.
                var (outline, arcs) = Terrains.OutlineArg(a, Zensaren.Platform.ArcOutline.RisesOf(e), "A platform");
                attrs["contour"] = Terrains.ContourJson(outline);
                Zensaren.Platform.ArcOutline.Write(attrs, arcs);
            }
            // Holes are re-applied whenever the outline changes as well as when holes are given
            // explicitly.
            if (a["holes"] != null || a["points"] != null || a["x1"] != null) Zensaren.Platform.OutlineHoles.Apply(attrs, a);
            // Unlike addPlatform, an updated elevation is stored without rounding.
            if (Json.Number(a["elevation"]) is { } z) attrs["elevation"] = z;
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Command("addOutlineHole", "Hole in platform", (ctx, a) =>
        {
            var m = ctx.Model;
            var pts = Args.Points(a);
            // Without an id, the hole goes into the first platform that is not a ditch and whose
            // outline holds every drawn point.
            var e = (string?)a["id"] is { } id
                ? Spatial.Require(m, id, "IfcEarthworksCut")
                : m.OfClass("IfcEarthworksCut").FirstOrDefault(x => !Ditches.Is(x) && Zensaren.Platform.OutlineHoles.Holds(x, pts))
                    ?? throw new CommandException("Draw the hole inside a platform.");
            // This check matters only for an explicit id, because the search above already skips
            // ditches.
            if (Ditches.Is(e)) throw new CommandException("A ditch has no holes.");
            ctx.Replace(e.With(attrs: Zensaren.Platform.OutlineHoles.Added(e, a)));
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("removeOutlineHole", "Remove hole", (ctx, a) =>
        {
            var e = Spatial.Require(ctx.Model, (string?)a["id"], "IfcEarthworksCut");
            // OutlineHoles.Index has to resolve the argument to a hole of this platform, or the
            // command is refused.
            if (Zensaren.Platform.OutlineHoles.Index(a, e) is not { } i) throw new CommandException("Which hole? Its index, from 0.");
            ctx.Replace(e.With(attrs: Zensaren.Platform.OutlineHoles.Removed(e, i)));
            return null;
        });

        // A corner's edit is one shape shared by the platform's outline, the terrain's parcel, and each hole.

        r.Command("roundCorner", "Fillet corner", (ctx, a) =>
        {
            var (e, key, arcsKey, corners, rises) = OutlineOf(ctx, a);
            var i = CornerIndex(a, corners.Count);
            // The radius is passed to ArcOutline.Fillet without any range check here.
            if (Json.Number(a["radius"]) is not { } radius) throw new CommandException("What radius? A length in metres.");
            var (built, builtRises) = Zensaren.Platform.ArcOutline.Fillet(corners, rises, i, radius);
            ReplaceOutline(ctx, e, key, arcsKey, built, builtRises);
            return null;
        });

        r.Command("chamferCorner", "Chamfer corner", (ctx, a) =>
        {
            var (e, key, arcsKey, corners, rises) = OutlineOf(ctx, a);
            var i = CornerIndex(a, corners.Count);
            if (Json.Number(a["distance"]) is not { } d) throw new CommandException("What distance? A length in metres.");
            var (built, builtRises) = Zensaren.Platform.ArcOutline.Chamfer(corners, rises, i, d);
            ReplaceOutline(ctx, e, key, arcsKey, built, builtRises);
            return null;
        });

        r.Command("setEdgeArc", "Edge arc", (ctx, a) =>
        {
            var (e, key, arcsKey, corners, rises) = OutlineOf(ctx, a);
            // With no stored rises, a zero array with one entry per corner is used, so a straight
            // outline can gain its first arc.
            var edgeRises = rises?.ToArray() ?? new double[corners.Count];
            // The rise is written at the checked corner index. A missing rise writes 0, which
            // straightens that edge.
            edgeRises[CornerIndex(a, corners.Count)] = Json.Number(a["rise"]) ?? 0;
            ReplaceOutline(ctx, e, key, arcsKey, corners, edgeRises);
            return null;
        });

        // Without an id the first terrain is queried, and a missing x or y counts as 0. When the
        // terrain gives no elevation at that point the result is null.
        r.Query("civil.elevationAt", (q, a) =>
            Terrains.Of(Terrain(q.Model, (string?)a["id"] ?? q.Model.OfClass("IfcGeographicElement").FirstOrDefault()?.Id))
                .ElevationAt(Json.Number(a["x"]) ?? 0, Json.Number(a["y"]) ?? 0) is { } z ? JsonValue.Create(z) : null);
    }

    /// Orthophotos, contours, spot levels, platform levels and the parcel, in plan views.
    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Marks are drawn only in plan views, and a plan's storeyId decides which elements belong
        // to it.
        if (c.Kind != "plan") yield break;
        var storey = c.View.Str("storeyId");
        // What the view hides (its elements, layers and graphics set) gets no marks, as it gets no lines.
        var graphics = VisibilityGraphics.Of(c.Model, c.View);
        foreach (var o in c.Model.OfClass("ZensarenOrthophoto").Where(o => !graphics.Hides(o)))
        {
            // Outside a site plan, an orthophoto on another storey is skipped, but one that
            // belongs to no storey is still drawn.
            if (SitePlans.Of(c.View) == null && Spatial.StoreyOf(c.Model, o.Id) is { } home && home.Id != storey) continue;
            if (o.Str("image") is not { } src) continue;
            // An orthophoto needs an image and exactly four corners. Each corner is mapped into
            // view coordinates for the picture.
            if (Orthophotos.Corners(o) is not { Count: 4 } quad) continue;
            var mark = new ViewMark(o.Id);
            // Opacity defaults to 1 and is clamped to between 0.05 and 1, so a stored 0 is drawn
            // at 0.05.
            mark.Images.Add(new PenImage(src, quad.Select(p => c.Map(p)).ToArray(), Math.Clamp(o.NumOrNull("opacity") ?? 1, 0.05, 1)));
            yield return mark;
        }
        // The book's text style is resolved with no overrides, and its height and font serve every
        // label below.
        var text = Zensaren.Drawing.Standards.ResolveText(c.Book, new JsonObject());
        foreach (var e in c.Model.OfClass("IfcGeographicElement").Where(e => !graphics.Hides(e)))
        {
            // Outside a site plan, a terrain must belong to this view's storey. Unlike an
            // orthophoto, a terrain with no storey is skipped.
            if (SitePlans.Of(c.View) == null && Spatial.StoreyOf(c.Model, e.Id)?.Id != storey) continue;
            var t = Terrains.Of(e);
            var interval = e.NumOrNull("interval") ?? 0.5;
            // The major step is rounded and kept at least 1: 2.6 becomes 3 and 0 becomes 1.
            var every = Math.Max(1, (int)Math.Round(e.NumOrNull("majorEvery") ?? 5));
            // A terrain with a zero or negative interval is skipped entirely, including its
            // platform levels, spot levels, parcel and analysis.
            if (interval <= 0) continue;
            var (lo0, hi0) = t.Bounds;
            // When the height range holds more than 2000 intervals, contour labels are left out
            // while the rest is still drawn. A 1200 m range at 0.5 m gives 2400 and counts as
            // dense.
            var dense = (hi0.Z - lo0.Z) / interval > 2000;
            var m = new ViewMark(e.Id);
            // Only major levels get labels. With interval 0.5 and majorEvery 5, they come every
            // 2.5 m.
            if (!dense) foreach (var z in t.Levels(interval * every))
            {
                var segs = t.Contour(z);
                if (segs.Count == 0) continue;
                // Each level is labelled once, at the midpoint of its longest contour segment. The
                // text angle follows that segment through Standards.ReadableDeg.
                var seg = segs.MaxBy(s => (s.A - s.B).Length);
                var a = seg.A; var b = seg.B;
                var deg = -Zensaren.Drawing.Standards.ReadableDeg(-Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI);
                m.Text(new PenText((a + b) * 0.5, Zensaren.Drawing.Standards.FormatLevel(z, c.Book), text.Height * 0.8, deg, "middle", "middle", false, text.Font), "#5d7a3e");
            }
            // A platform carries its level.
            foreach (var pad in Terrains.Pads(c.Model, e.Id).Where(p => !graphics.Hides(p)))
            {
                // A platform's label sits at the average of its built outline's points, and
                // outlines with fewer than three points are skipped.
                var pts = Zensaren.Platform.ArcOutline.BuiltOf(pad);
                if (pts.Count < 3) continue;
                var centre = new Vec2(pts.Average(p => p.X), pts.Average(p => p.Y));
                m.Text(new PenText(centre,
                    $"{pad.Name} {Zensaren.Drawing.Standards.FormatLevel(pad.Num("elevation"), c.Book)}",
                    text.Height, 0, "middle", "middle", true, text.Font), "#000000");
            }
            // The arm is 1.2 mm on paper, turned into model units by the view's c.Mm.
            var arm = 1.2 * c.Mm;
            foreach (var s in Terrains.Spots(e))
            {
                // A spot is drawn only when Analysis.Proposed gives it a level. It becomes a cross
                // of two arms, a label up and to the right, and a snap point.
                if (Analysis.Proposed(c.Model, e, t, s) is not { } level) continue;
                m.Line(s - new Vec2(arm, 0), s + new Vec2(arm, 0), "LEVELS", Pens.Default.Overhead, "#000000");
                m.Line(s - new Vec2(0, arm), s + new Vec2(0, arm), "LEVELS", Pens.Default.Overhead, "#000000");
                m.Text(new PenText(s + new Vec2(arm * 1.2, arm * 0.3), Zensaren.Drawing.Standards.FormatLevel(level, c.Book),
                    text.Height * 0.8, 0, "start", "bottom", false, text.Font), "#000000");
                m.Snaps.Add(s);
            }
            if (Zensaren.Platform.ArcOutline.BuiltOf(e, "parcel", "parcelArcs") is { Count: >= 3 } outline)
            {
                // A site plan that highlights the parcel draws it red at double the cut pen width.
                // Otherwise it is drawn brown at the normal width, with the same dash pattern
                // either way.
                if (SitePlans.Of(c.View) != null && SitePlans.Highlight(c.View))
                    m.Polyline(outline, true, "PARCEL", Pens.Default.Cut * 2, "#c62828", [6, 2, 1, 2]);
                else
                    m.Polyline(outline, true, "PARCEL", Pens.Default.Cut, "#6b4e2e", [6, 2, 1, 2]);
                var centre = new Vec2(outline.Average(p => p.X), outline.Average(p => p.Y));
                // The area label is placed at the average of the built outline's points.
                m.Text(new PenText(centre, $"S = {Zensaren.Platform.ArcOutline.AreaOf(e, "parcel", "parcelArcs"):0.0} m²",
                    text.Height, 0, "middle", "middle", true, text.Font), "#6b4e2e");
                // Only a "situation" site plan numbers the parcel corners, starting from 1. Each
                // number is pushed 2.5 mm of paper outward from the centre, and a corner that sits
                // on the centre is pushed along +x.
                if (SitePlans.Of(c.View) == "situation")
                {
                    var corners = Zensaren.Platform.ArcOutline.CornersOf(e, "parcel");
                    for (var i = 0; i < corners.Count; i++)
                    {
                        var dir = corners[i] - centre;
                        var at = corners[i] + (dir.Length > 1e-9 ? dir.Normalized() : new Vec2(1, 0)) * 2.5 * c.Mm;
                        m.Text(new PenText(at, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), text.Height * 0.8, 0, "middle", "middle", false, text.Font), "#6b4e2e");
                    }
                }
            }
            // Analysis fills are added only when the terrain stores a kind other than "none" and
            // Analysis.Of returns a result.
            if (e.Str("analysis") is { } what && what != "none")
                if (Analysis.Of(c.Model, e, what) is { } result)
                    foreach (var fill in Analysis.Fills(result)) m.Fills.Add(fill);
            // A mark is yielded for each terrain that passes the filters, even when it has
            // received no contents.
            yield return m;
        }
    }
}
