/*
 * Registers the site commands and queries: flat terrains, sculpt strokes, spot levels, parcels,
 * ditches, paths, retaining walls and plantings, plus terrain analysis and LandXML export. Each
 * command reads its arguments from a JsonObject. It then either builds a new entity and adds it to
 * the model, or clones a target's attributes, edits the clone and writes it back with ctx.Replace.
 * Sculpts, spots and parcels live as attributes on the terrain entity itself, while ditches and
 * paths are linked to their terrain by an IfcRelVoidsElement relation. Shared helpers resolve the
 * storey, a terrain by id or by location, and a polyline, and every refusal is raised as a
 * CommandException.
 */
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The terrain and site commands, and the queries on terrains.</summary>
public static class SiteCommands
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("addFlatTerrain", "Flat terrain", (ICommandContext ctx, JsonObject a) =>
        {
            string storey = StoreyId(ctx.Model, a);
            Vec2 p1 = Args.Point(a, "x1", "y1"), p2 = Args.Point(a, "x2", "y2");
            // Each side of the rectangle must be at least 0.5; for example corners (0,0) and
            // (10,0.3) are rejected because the second side is only 0.3.
            if (Math.Abs(p2.X - p1.X) < 0.5 || Math.Abs(p2.Y - p1.Y) < 0.5)
                throw new CommandException("A flat terrain needs a rectangle of half a metre at least.");
            double z = Json.Number(a["elevation"]) ?? 0;
            Entity material = Materials.Ensure(ctx, "Earth", "#7a9a5a");
            double minX = Math.Min(p1.X, p2.X), maxX = Math.Max(p1.X, p2.X);
            double minY = Math.Min(p1.Y, p2.Y), maxY = Math.Max(p1.Y, p2.Y);
            var points = new List<Vec3>();
            // The grid spacing is an eighth of the shorter side, but never under 2. A 40 by 24
            // rectangle gives 24/8 = 3, while a 10 by 10 one gives 1.25, which is raised to 2.
            double step = Math.Max(2, Math.Min(maxX - minX, maxY - minY) / 8);
            // The 1e-9 slack keeps the last row when repeated additions land a hair past the max
            // edge, and Math.Min pulls such a point back onto the edge.
            for (double x = minX; x <= maxX + 1e-9; x += step)
                for (double y = minY; y <= maxY + 1e-9; y += step)
                    points.Add(new Vec3(Math.Min(x, maxX), Math.Min(y, maxY), z));
            // Stepping from the min edge need not reach the max edge (width 10 with step 3 gives
            // 0, 3, 6, 9), so the four corners are added explicitly and may repeat grid points.
            foreach (double x in new[] { minX, maxX })
                foreach (double y in new[] { minY, maxY }) points.Add(new Vec3(x, y, z));

            // A new terrain gets datum 0, a contour interval defaulting to 0.5 through
            // Terrains.Interval, a major contour every 5 intervals, and a depth defaulting to 2.
            var attrs = new JsonObject
            {
                ["points"] = Terrains.PointsJson(points),
                ["datum"] = 0d,
                ["interval"] = Terrains.Interval(Json.Number(a["interval"])) ?? .5,
                ["majorEvery"] = 5,
                ["depth"] = Json.Number(a["depth"]) ?? 2,
                ["material"] = material.Id,
            };
            // A blank or whitespace name falls back to "Terrain". The TERRAIN predefined type is
            // what Terrain and TerrainAt filter on.
            var e = new Entity(ctx.NewId(), "IfcGeographicElement",
                ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "Terrain", attrs,
                "TERRAIN");
            ctx.Add(e);
            Spatial.Contain(ctx, storey, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("sculpt", "Sculpt terrain", (ICommandContext ctx, JsonObject a) =>
        {
            // An explicit terrainId wins; otherwise the stroke goes to the terrain under its
            // centre.
            Entity terrain = TerrainAt(ctx.Model, a, Args.Point(a, "x", "y"));
            var stroke = new JsonObject
            {
                ["kind"] = (string?)a["kind"] ?? "raise",
                ["x"] = Json.Number(a["x"]) ?? 0,
                ["y"] = Json.Number(a["y"]) ?? 0,
                ["radius"] = Json.Number(a["radius"]) ?? 3,
                ["amount"] = Json.Number(a["amount"]) ?? .5,
                // Unstated, a flatten levels to the ground under the pointer
                // rather than to some arbitrary 0.
                ["level"] = Json.Number(a["level"]) ?? Terrains.Of(terrain).ElevationAt(
                    Json.Number(a["x"]) ?? 0, Json.Number(a["y"]) ?? 0) ?? 0,
                ["strength"] = Json.Number(a["strength"]) ?? .5,
            };
            // The strokes stay as history so sculpting can be undone a stroke at a time.
            SculptDab? dab = SculptDab.From(stroke)
                ?? throw new CommandException("A stroke is raise, lower, flatten or smooth, with a radius.");
            // The stroke is validated by SculptDab.From before the attributes are touched, so a
            // bad stroke leaves the terrain as it was.
            var attrs = terrain.CloneAttrs();
            // A terrain with no history yet starts from an empty array.
            var history = attrs["sculpts"] as JsonArray ?? [];
            history.Add(dab.ToJson());
            attrs["sculpts"] = history;
            ctx.Replace(terrain.With(null, attrs));
            // Reports how many strokes the history holds after this one.
            return new JsonObject { ["strokes"] = history.Count };
        });

        r.Command("clearSculpt", "Clear sculpting", (ICommandContext ctx, JsonObject a) =>
        {
            Entity terrain = Terrain(ctx.Model, (string?)a["id"]);
            var attrs = terrain.CloneAttrs();
            // Only last: true with a non-empty history drops just the newest stroke. Any other
            // input, including last: true on an empty history, removes the whole sculpts
            // attribute.
            if (a["last"] is JsonValue v && v.TryGetValue(out bool only) && only
                && attrs["sculpts"] is JsonArray history && history.Count > 0)
                history.RemoveAt(history.Count - 1);
            else attrs.Remove("sculpts");
            ctx.Replace(terrain.With(null, attrs));
            return null;
        });

        r.Command("addSpot", "Spot level", (ICommandContext ctx, JsonObject a) =>
        {
            Vec2 at = Args.Point(a, "x", "y");
            Entity terrain = TerrainAt(ctx.Model, a, at);
            // The new spot is appended after the existing ones without any duplicate check, and is
            // stored in the same point format as contours.
            var spots = Terrains.Spots(terrain).ToList();
            spots.Add(at);
            var attrs = terrain.CloneAttrs();
            attrs["spots"] = Terrains.ContourJson(spots);
            ctx.Replace(terrain.With(null, attrs));
            // The count includes the new spot.
            return new JsonObject { ["count"] = spots.Count };
        });

        r.Command("removeSpot", "Remove spot level", (ICommandContext ctx, JsonObject a) =>
        {
            Entity terrain = Terrain(ctx.Model, (string?)a["id"]);
            var spots = Terrains.Spots(terrain).ToList();
            var attrs = terrain.CloneAttrs();
            // Precedence is all, then index, then the spot nearest x,y. An index is truncated (1.7
            // removes spot 1), and one out of range falls through to the nearest-point rule.
            if (a["all"] is JsonValue v && v.TryGetValue(out bool every) && every) spots.Clear();
            else if (Json.Number(a["index"]) is double i and >= 0 && (int)i < spots.Count)
                spots.RemoveAt((int)i);
            else if (a["x"] != null && spots.Count > 0)
            {
                Vec2 near = Args.Point(a, "x", "y");
                // MinBy picks the spot at the smallest straight-line distance; on ties the
                // earliest one is removed.
                spots.Remove(spots.MinBy(s => (s - near).Length));
            }
            // An emptied list drops the attribute instead of storing an empty one. When nothing
            // matched, the terrain is still replaced, with its spots unchanged.
            if (spots.Count > 0) attrs["spots"] = Terrains.ContourJson(spots);
            else attrs.Remove("spots");
            ctx.Replace(terrain.With(null, attrs));
            return null;
        });

        r.Command("setParcel", "Parcel", (ICommandContext ctx, JsonObject a) =>
        {
            // Only the presence of a points key decides between setting and clearing the parcel.
            bool drawn = a["points"] != null;
            IReadOnlyList<Vec2>? points = drawn ? Args.Points(a) : null;
            // With points, the terrain is found from the first vertex; without them, it comes from
            // terrainId, or else id.
            Entity terrain = points is { Count: > 0 }
                ? TerrainAt(ctx.Model, a, points[0])
                : Terrain(ctx.Model, (string?)a["terrainId"] ?? (string?)a["id"]);
            (points, double[]? lift) = drawn
                ? Terrains.OutlineArg(a, ArcOutline.RisesOf(terrain, "parcel", "parcelArcs"), "A parcel")
                : (null, null);
            var attrs = terrain.CloneAttrs();
            if (points is not null) attrs["parcel"] = Terrains.ContourJson(points);
            else attrs.Remove("parcel");
            // Replacing a parcel clears its arcs with it; a vertex that kept
            // bulging would be cut against a boundary it no longer has.
            ArcOutline.Write(attrs, lift, "parcelArcs");
            ctx.Replace(terrain.With(null, attrs));
            return new JsonObject
            {
                ["id"] = terrain.Id,
                ["area"] = points is null ? 0
                    : Math.Round(Math.Abs(ArcOutline.SignedArea(points, lift)), 2),
            };
        });

        r.Query("analysis", (IQueryContext q, JsonObject a) =>
        {
            Entity terrain = Terrain(q.Model, (string?)a["id"]);
            // The kind comes from the argument, else from the terrain's stored analysis, else
            // "none".
            string kind = (string?)a["kind"] ?? terrain.Str("analysis") ?? "none";
            // When Analysis.Of gives nothing the query returns null rather than an empty legend.
            return Analysis.Of(q.Model, terrain, kind) is { } result
                ? Analysis.Legend(result) : null;
        });

        // Replaces the static source list on each registration. Alignments whose JSON does not
        // parse become null and are dropped by OfType.
        LandXml.AlignmentSources = [m => m.OfClass(AlignmentJson.Class)
            .Select(e => AlignmentJson.Of(e) is { } al ? new LandXml.AlignmentOut(e.Id, e.Name, al) : null).OfType<LandXml.AlignmentOut>()];
        r.Query("landXml", (IQueryContext q, JsonObject a) =>
        {
            // A missing ids array exports everything; entries that are not strings are ignored.
            var ids = a["ids"] is JsonArray list
                ? new HashSet<string>(list.Select(x => (string?)x).OfType<string>()) : null;
            var terrains = q.Model.OfClass("IfcGeographicElement")
                .Where(t => t.PredefinedType == "TERRAIN" && (ids == null || ids.Contains(t.Id))).ToList();
            var alignments = LandXml.AlignmentSources.SelectMany(s => s(q.Model))
                .Where(x => ids == null || ids.Contains(x.Id)).ToList();
            // The export fails only when both terrains and alignments are empty.
            if (terrains.Count == 0 && alignments.Count == 0)
                throw new CommandException("The project has no terrain or alignment to export.");
            string text = LandXml.Write(
                terrains.Select(t => (t.Name, Terrains.Of(t).Tin, t.Num("datum", 0))).ToList(),
                alignments);
            // A lone terrain or a lone alignment names the file after itself. Terrains alone give
            // "terrain", and any mix gives "project"; for example 2 terrains and 1 alignment give
            // project.xml.
            string name = terrains.Count == 1 && alignments.Count == 0 ? terrains[0].Name
                : alignments.Count == 1 && terrains.Count == 0 ? alignments[0].Name
                : terrains.Count > 0 && alignments.Count == 0 ? "terrain" : "project";
            return new JsonObject { ["name"] = name + ".xml", ["text"] = text,
                ["surfaces"] = terrains.Count, ["alignments"] = alignments.Count };
        });

        r.Command("addDitch", "Ditch", (ICommandContext ctx, JsonObject a) =>
        {
            IReadOnlyList<Vec2> line = Polyline(a);
            Entity surface = TerrainAt(ctx.Model, a, line[0]);
            // Numbering counts the ditches already cut into this terrain, so the third one
            // defaults to "Ditch 3".
            int n = Terrains.DitchesOf(ctx.Model, surface.Id).Count() + 1;
            Entity d = new(ctx.NewId(), "IfcEarthworksCut",
                ((string?)a["name"])?.Trim() is { Length: > 0 } name ? name : $"Ditch {n}",
                Ditches.Attrs(line, Json.Number(a["depth"]) ?? .5,
                    Json.Number(a["bottomWidth"]) ?? .4, Json.Number(a["slope"]) ?? 1), "TRENCH");
            ctx.Add(d);
            // The ditch is placed by voiding the terrain rather than by storey containment.
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement",
                surface.Id, new[] { d.Id }, null));
            return new JsonObject { ["id"] = d.Id };
        });

        r.Command("updateDitch", "Change ditch", (ICommandContext ctx, JsonObject a) =>
        {
            // A missing entity or one that is not a ditch is refused.
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { } d || !Ditches.Is(d))
                throw new CommandException("There is no such ditch.");
            var attrs = d.CloneAttrs();
            if (a["points"] != null) attrs["path"] = Terrains.ContourJson(Polyline(a));
            // Only numeric values present in the arguments overwrite; other keys keep their stored
            // values.
            foreach (string key in new[] { "depth", "bottomWidth", "slope" })
                if (Json.Number(a[key]) is { } v) attrs[key] = v;
            ctx.Replace(d.With(null, attrs));
            return null;
        });

        r.Command("addPath", "Path", AddPath);

        r.Command("updatePath", "Change path", (ICommandContext ctx, JsonObject a) =>
        {
            Entity pavement = Spatial.Require(ctx.Model, (string?)a["id"], "IfcPavement");
            var attrs = pavement.CloneAttrs();
            if (a["points"] != null) attrs["path"] = Terrains.ContourJson(Polyline(a));
            foreach (string key in new[]
                { "width", "surfaceThickness", "baseThickness", "kerbHeight", "kerbWidth" })
                if (Json.Number(a[key]) is { } v) attrs[key] = v;
            // The kerb flag changes only when a boolean is given.
            if (a["kerb"] is JsonValue k && k.TryGetValue(out bool kerb)) attrs["kerb"] = kerb;
            // Material names are turned into material entity ids, with Materials.Ensure supplying
            // the material for a name.
            foreach (string key in new[] { "surfaceMaterial", "baseMaterial" })
                if ((string?)a[key] is { } name)
                    attrs[key] = Materials.Ensure(ctx, name).Id;
            // Template settings in the arguments are merged into the attributes in place before
            // the replace.
            CorridorCommands.WithTemplate(attrs, a);
            ctx.Replace(pavement.With(null, attrs));
            return null;
        });

        r.Command("addRetainingWall", "Retaining wall", (ICommandContext ctx, JsonObject a) =>
        {
            IReadOnlyList<Vec2> line = Polyline(a);
            string storey = StoreyId(ctx.Model, a);
            // Any side other than "right", including none, gives true for this flag. topElevation
            // stays null when absent.
            var spec = new RetainingWalls.Spec(
                Json.Number(a["thickness"]) ?? .3,
                Json.Number(a["height"]) ?? 1,
                Json.Number(a["topElevation"]),
                Json.Number(a["embed"]) ?? .3,
                Json.Number(a["footingWidth"]) ?? .8,
                Json.Number(a["footingThickness"]) ?? .3,
                (string?)a["side"] != "right");
            Entity material = Materials.Ensure(ctx, (string?)a["material"] ?? "Reinforced concrete",
                "#a8a8a8");
            // Numbering counts every retaining wall in the model.
            int n = ctx.Model.OfClass("ZensarenRetainingWall").Count() + 1;
            var e = new Entity(ctx.NewId(), "ZensarenRetainingWall",
                ((string?)a["name"])?.Trim() is { Length: > 0 } name ? name : $"Retaining wall {n}",
                RetainingWalls.Attrs(line, spec, material.Id), "RETAININGWALL");
            ctx.Add(e);
            Spatial.Contain(ctx, storey, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("updateRetainingWall", "Change retaining wall", (ICommandContext ctx, JsonObject a) =>
        {
            Entity w = Spatial.Require(ctx.Model, (string?)a["id"], "ZensarenRetainingWall");
            var attrs = w.CloneAttrs();
            if (a["points"] != null) attrs["path"] = Terrains.ContourJson(Polyline(a));
            foreach (string key in new[] { "thickness", "height", "embed", "footingWidth", "footingThickness" })
                if (Json.Number(a[key]) is { } num) attrs[key] = num;
            // Sending topElevation with a non-number removes it, while leaving the key out keeps
            // the stored value.
            if (a.ContainsKey("topElevation"))
            {
                if (Json.Number(a["topElevation"]) is { } top) attrs["topElevation"] = top;
                else attrs.Remove("topElevation");
            }
            // Any side other than "right" is stored as "left".
            if ((string?)a["side"] is string side) attrs["side"] = side == "right" ? "right" : "left";
            if ((string?)a["material"] is { } mat) attrs["material"] = Materials.Ensure(ctx, mat).Id;
            ctx.Replace(w.With(null, attrs));
            return null;
        });

        r.Command("addPlanting", "Planting", (ICommandContext ctx, JsonObject a) =>
        {
            string storey = StoreyId(ctx.Model, a);
            // Unparseable species are dropped, and an empty result is treated as no filter, so no
            // species attribute is written.
            var filter = a["species"] is JsonArray sp
                ? sp.Select(Plantings.Parse).OfType<Species>().ToList() : null;
            var use = filter is { Count: > 0 } ? filter : null;
            var attrs = new JsonObject
            {
                ["seed"] = Json.Number(a["seed"]) is { } seed ? seed : System.Random.Shared.Next(1, 100000),
                ["exportAs"] = "IfcGeographicElement",
            };
            if (use != null) attrs["species"] = Plantings.SpeciesJson(use);
            string label;
            // Points make an area planting with a contour and a density defaulting to 3; otherwise
            // a single plant is placed at x,y.
            if (a["points"] != null)
            {
                IReadOnlyList<Vec2> contour = Terrains.CheckOutline(Args.Points(a), "A planting");
                attrs["contour"] = Terrains.ContourJson(contour);
                attrs["density"] = Plantings.Density(Json.Number(a["density"]) ?? 3);
                // Only zone plantings are counted for the default label.
                label = $"Planting {ctx.Model.OfClass("ZensarenPlanting").Count(Plantings.IsZone) + 1}";
            }
            else
            {
                Vec2 p = Args.Point(a, "x", "y");
                attrs["at"] = new JsonArray(p.X, p.Y);
                // A single plant always gets a species, defaulting to the first catalog entry. Its
                // label is the first chosen species' name.
                attrs["species"] ??= Plantings.SpeciesJson([Plantings.Catalog[0]]);
                label = (use ?? [Plantings.Catalog[0]])[0].Name;
            }
            var e = new Entity(ctx.NewId(), "ZensarenPlanting",
                ((string?)a["name"])?.Trim() is { Length: > 0 } name ? name : label,
                attrs, "VEGETATION");
            ctx.Add(e);
            Spatial.Contain(ctx, storey, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("updatePlanting", "Change planting", (ICommandContext ctx, JsonObject a) =>
        {
            Entity planting = Spatial.Require(ctx.Model, (string?)a["id"], "ZensarenPlanting");
            var attrs = planting.CloneAttrs();
            if (a["points"] != null)
                attrs["contour"] = Terrains.ContourJson(Terrains.CheckOutline(Args.Points(a), "A planting"));
            // The position moves only when both x and y are given.
            if (a.ContainsKey("x") && a.ContainsKey("y"))
            {
                Vec2 p = Args.Point(a, "x", "y");
                attrs["at"] = new JsonArray(p.X, p.Y);
            }
            foreach (string key in new[] { "density", "seed" })
                if (Json.Number(a[key]) is { } num)
                    attrs[key] = key == "density" ? Plantings.Density(num) : num;
            if (a["species"] is JsonArray sp)
                attrs["species"] = Plantings.SpeciesJson(sp.Select(Plantings.Parse).OfType<Species>());
            ctx.Replace(planting.With(null, attrs));
            return null;
        });
    }

    /// <summary>
    /// An explicit storeyId is taken as is; otherwise the first storey is used, and a project
    /// without storeys is refused.
    /// </summary>
    internal static string StoreyId(IModelView m, JsonObject a) =>
        (string?)a["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id
        ?? throw new CommandException("The project has no storey.");

    /// <summary>
    /// The id must name an existing terrain entity; anything else is refused.
    /// </summary>
    private static Entity Terrain(IModelView m, string? id) =>
        m.Get(id ?? "") is { Class: "IfcGeographicElement", PredefinedType: "TERRAIN" } e
        ? e : throw new CommandException("There is no such terrain.");

    // The named terrain; else the one under the point, else the first there is.
    private static Entity TerrainAt(IModelView m, JsonObject a, Vec2 at)
    {
        if ((string?)a["terrainId"] is { } id) return Terrain(m, id);
        var ts = m.OfClass("IfcGeographicElement").Where(t => t.PredefinedType == "TERRAIN").ToList();
        // The first terrain whose elevation is defined at the point wins, before falling back to
        // the first terrain.
        return ts.FirstOrDefault(t => Terrains.Of(t).ElevationAt(at.X, at.Y) != null)
            ?? ts.FirstOrDefault()
            ?? throw new CommandException("The project has no terrain.");
    }

    private static IReadOnlyList<Vec2> Polyline(JsonObject a)
    {
        // The count is checked after duplicates are removed, so two identical points are refused.
        var points = Polyline2.Dedupe(Args.Points(a), false);
        if (points.Count < 2) throw new CommandException("The path needs two points at least.");
        return points;
    }

    /// <summary>
    /// Shared by the addPath registration and by callers elsewhere in the assembly.
    /// </summary>
    internal static JsonNode AddPath(ICommandContext ctx, JsonObject a)
    {
        IReadOnlyList<Vec2> path = Polyline(a);
        string storey = StoreyId(ctx.Model, a);
        // Only the terrain under the first vertex counts. Unlike TerrainAt, terrainId is ignored
        // and there is no fallback, so a path off every terrain has no surface.
        Entity? surface = ctx.Model.OfClass("IfcGeographicElement").FirstOrDefault(t =>
            t.PredefinedType == "TERRAIN"
            && Terrains.Of(t).ElevationAt(path[0].X, path[0].Y) != null);
        var courses = new Paths.Courses(
            Json.Number(a["width"]) ?? 1.5,
            Json.Number(a["surfaceThickness"]) ?? .06,
            Json.Number(a["baseThickness"]) ?? .2,
            a["kerb"] is JsonValue k && k.TryGetValue(out bool kerb) && kerb,
            Json.Number(a["kerbHeight"]) ?? .1,
            Json.Number(a["kerbWidth"]) ?? .1);
        Entity surfaceMat = Materials.Ensure(ctx,
            (string?)a["surfaceMaterial"] ?? "Paving stone", "#b8ad9c");
        Entity baseMat = Materials.Ensure(ctx, (string?)a["baseMaterial"] ?? "Gravel", "#a39888");
        int n = ctx.Model.OfClass("IfcPavement").Count() + 1;
        var e = new Entity(ctx.NewId(), "IfcPavement",
            ((string?)a["name"])?.Trim() is { Length: > 0 } name ? name : $"Path {n}",
            CorridorCommands.WithTemplate(Paths.Attrs(path, courses, surfaceMat.Id, baseMat.Id), a), "FLEXIBLE");
        ctx.Add(e);
        // A path on a terrain goes into that terrain's storey when it has one; otherwise it goes
        // into the requested or first storey.
        Spatial.Contain(ctx, surface is null ? storey : Spatial.StoreyOf(ctx.Model, surface.Id)?.Id ?? storey,
            e.Id);
        // The void relation is added only when a terrain lies under the path's start.
        if (surface is not null)
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", surface.Id, new[] { e.Id }, null));
        return new JsonObject { ["id"] = e.Id };
    }
}
