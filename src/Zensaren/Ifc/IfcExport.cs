/*
 * Writes IFC STEP entities for model elements and their curtain wall or part groupings. Element
 * picks a body representation for an entity (swept solid, mapped shared instance, or one brep per
 * part), adds axis, footprint and plan representations, and creates the product in a storey, the
 * site or a railway part. It then attaches type, materials, parts, openings, properties and
 * quantities. CurtainWallParts later ties already-written members to their host with an
 * aggregation. Both read and update the shared `written` map of entity ids to STEP references, and
 * ArcFootprint and Virtual share a lazily created footprint sub-context.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        /// <summary>
        /// Hosts are curtain walls plus part proxies whose memberIds is an object; members are
        /// found only among entities already in `written`, so this must run after the elements
        /// themselves, or every host is skipped for having no members.
        /// </summary>
        void CurtainWallParts()
        {
            foreach (var host in m.OfClass("IfcCurtainWall")
                .Concat(m.OfClass("IfcBuildingElementProxy").Where(e => e.Str("operation") == "part" && e.Attrs["memberIds"] is JsonObject)))
            {
                // GetValueOrDefault yields null for children not yet exported, and OfType<string>
                // drops those nulls, so the list holds only STEP references that exist.
                var members = m.RelatedOf(host.Id, "IfcRelAggregates").Select(p => written.GetValueOrDefault(p.Id)).OfType<string>().ToList();
                if (members.Count == 0) continue;
                // An unwritten curtain wall is skipped, as is an unwritten part proxy outside the
                // exported phase; any other unwritten host gets a new element assembly to
                // aggregate into.
                if (!written.TryGetValue(host.Id, out var assembly))
                {
                    if (host.Class == "IfcCurtainWall" || !InPhase(host)) continue;
                    var home = Spatial.StoreyOf(m, host.Id);
                    // Falls back to the site container and placement when the host has no storey
                    // or its storey was not exported.
                    var (cont, place) = home is not null && storeyRef.TryGetValue(home.Id, out var sr)
                        ? (sr, storeyPlace[home.Id])
                        : (siteRef, sitePlace);
                    // The assembly's object type is the related type's name, or the host's own
                    // name when it has no type.
                    var k = new Kind("IfcElementAssembly", "USERDEFINED",
                        m.RelatingOf(host.Id, "IfcRelDefinesByType")?.Name ?? host.Name);
                    assembly = Product(k, Gid(host.Id), host.Name, k.ObjectType,
                        Place(place, 0), "$", host.Id, null, null, null, null, null);
                    // Recording the assembly here makes Element treat the host as already written,
                    // so it is never exported a second time.
                    written[host.Id] = assembly;
                    Contain(cont, assembly);
                    ++Elements;
                }
                // Members are taken out of every containment list so that they reach the spatial
                // structure through the aggregate and are not also contained directly.
                foreach (var owned in contained.Values)
                    owned.RemoveAll(members.Contains);
                // The aggregation gets its own global id derived from the host id with an
                // "elements" suffix, distinct from the product's id.
                f.Add("IFCRELAGGREGATES", [Gid(host.Id, "elements"), "$", "$", "$", assembly,
                    Step.L(members)]);
            }
        }

        /// <summary>
        /// Spaces go to Space, and an entity already in `written` returns at once, so repeated
        /// calls are harmless; `prepared` lets a caller pass geometry it has already computed
        /// instead of querying the source.
        /// </summary>
        void Element(Entity e, IVoidShapes voids, ElementGeometry? prepared = null)
        {
            if (e.Class == "IfcSpace") { Space(e); return; }
            if (written.ContainsKey(e.Id)) return;
            var geo = prepared ?? source.Geometry(e.Id, new GeometryOptions(facets: false, makers: false) { Fine = true });
            // Parts with no faces carry no body and are dropped before every later count and
            // choice.
            var ownParts = (geo?.Parts ?? []).Where(p => p.Solid.Faces.Length > 0).ToList();
            // Only non-opening elements look up the element they void, which is later recorded as
            // a ZensarenHost property.
            var host = e.Class != "IfcOpeningElement" ? m.RelatingOf(e.Id, "IfcRelVoidsElement") : null;
            if (ownParts.Count == 0)
            {
                // A bodiless element that voids a host is skipped silently; a bodiless room
                // divider with plan lines becomes a footprint-only product; anything else is
                // skipped, with a note quoting only the first diagnostic.
                if (host is not null) return;
                if (RoomDividers.Is(e) && geo?.Plan is { Count: > 0 } plan) { Virtual(e, plan); return; }
                if (geo?.Diagnostics is { Count: > 0 } missed)
                    Notes.Add($"„{e.Name}” has no body and was not exported: {missed[0]}");
                return;
            }
            // Containment comes from the storey, or from the host's storey, and falls back to the
            // site at floor height 0.
            var storey = Spatial.StoreyOf(m, e.Id) ?? HostStorey(e);
            var (cont, place, floor) = storey is not null && storeyRef.TryGetValue(storey.Id, out var sref)
                ? (sref, storeyPlace[storey.Id], storeyZ[storey.Id])
                : (siteRef!, sitePlace!, 0.0);
            // In IFC 4.3 an element in a railway part is contained there and placed relative to
            // the site at floor 0, whatever its storey.
            var rail = options.Ifc43 ? RailwayPart(e) : null;
            if (rail is not null)
                (cont, place, floor) = (rail, sitePlace!, 0);
            Frame frame = Frame.AtZ(floor);
            string? placed = null;
            // A linear placement replaces both the placement reference and the frame that breps
            // are expressed in.
            if (rail is not null && LinearPlace(e) is { } linear)
                (placed, frame) = linear;
            var k = KindOf(e);
            var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
            // Grouped export splits an element into parts only for these classes, only with more
            // than one part (a stair even with one flight), and never when every part is a plain layer.
            var byParts = options.Grouped
                && (k.Class is "IfcWall" or "IfcRoof" or "IfcRamp" or "IfcFooting" or "IfcCurtainWall" or "IfcStair" or "IfcElementAssembly"
                    || k.Class == "IfcSlab" && ownParts.Any(p => p.Key?.StartsWith("clt:", StringComparison.Ordinal) == true
                        || p.Key?.StartsWith("wood:", StringComparison.Ordinal) == true
                        || p.Key?.StartsWith("bb-", StringComparison.Ordinal) == true))
                && (ownParts.Count > 1 || k.Class == "IfcStair")
                && !ownParts.All(p => (p.Key ?? "").StartsWith("layer:", StringComparison.Ordinal));
            // Joinery placement and types come from a catalog service, and only for doors and
            // windows that are not split into parts.
            var joinery = e.Class is "IfcDoor" or "IfcWindow" && !byParts ? source.Catalog.Get<IJoineryIfc>() : null;
            var jplace = joinery?.Place(m, e);
            // Placement precedence: linear placement, then joinery placement, then the container
            // placement at zero offset.
            placed ??= jplace is not null ? JoineryPlace(place, jplace, floor) : Place(place, 0);
            // For a grouped cable carrier segment, fitting parts become separate parts only when
            // some but not all parts are fittings: with three parts of which one is a fitting, the
            // body keeps two parts and one fitting part is written; if all three are fittings, the
            // list is cleared and all stay in the body.
            List<GeometryPart> fittings = options.Grouped && !byParts && k.Class == "IfcCableCarrierSegment"
                ? ownParts.Where(p => p.Key?.StartsWith("fitting:", StringComparison.Ordinal) == true).ToList()
                : [];
            if (fittings.Count > 0 && fittings.Count < ownParts.Count)
                ownParts = ownParts.Except(fittings).ToList();
            else
                fittings = [];
            var items = new List<string>();
            var typeMap = type is not null ? TypeMap(type) : null;
            var swept = !byParts && jplace is null && rail is null ? SweptOf(e) : null;
            if (swept is not null && !SweepIsBody(swept, ownParts)) swept = null;
            // Body choice in order: a swept solid when it matches the parts, then a mapped shared
            // instance when it has no local transform or its type map matches the shared body's
            // map, then one brep per part; an element exported by parts gets none of these here.
            if (swept is not null)
                items.Add(SweptRep(swept, ownParts[0].Color, frame));
            else if (!byParts && jplace is null && rail is null && geo!.Instance is { } shared
                && (shared.Local is null || typeMap is not null && maps.GetValueOrDefault(shared.Body) == typeMap)
                && Mapped(shared, floor) is { } mapped)
                items.Add(mapped);
            else if (!byParts)
                items.Add(BodyOf(ownParts.Select(p => jplace is not null
                    ? Brep(p.Solid, StyleKey(p), v => Local(jplace, v))
                    : Brep(p.Solid, StyleKey(p), frame))));
            // A wall exported by parts keeps one body of its own; parts drawn from a shared
            // unit are left to the parts pass.
            List<string?>? partItems = null;
            if (byParts && k.Class == "IfcWall")
            {
                partItems = ownParts.Select(p => p.Unit is not null && p.Instances is { Count: > 0 }
                    ? null
                    : Brep(p.Solid, StyleKey(p), frame)).ToList();
                // partItems is index-aligned with ownParts; its null entries are filled with a
                // fresh brep so the wall's own body still covers every part.
                items.Add(BodyOf(ownParts.Select((p, i) => partItems[i] ?? Brep(p.Solid, StyleKey(p), frame))));
            }
            if (AxisOf(e) is { } axisRep)
                items.Add(axisRep);
            // An arc footprint takes precedence; an arc axis is added only when no footprint was
            // made.
            var arc = ArcFootprint(e);
            if (arc is not null)
                items.Add(arc);
            else
            {
                var arcAxis = ArcAxis(e);
                if (arcAxis is not null)
                    items.Add(arcAxis);
            }
            items.AddRange(Plan2dOf(e));
            // With no representations the product's shape is written as unset.
            var shape = items.Count > 0
                ? f.Add("IFCPRODUCTDEFINITIONSHAPE", ["$", "$", Step.L(items)])
                : "$";
            var (width, height) = Overall(e, type);
            var mirrored = jplace?.Mirrored ?? false;
            var joineryType = type is not null && joinery is not null ? joinery.Type(m, type, mirrored) : null;
            var self = e.Attrs["ifc"] as JsonObject;
            // An entity carrying its own "ifc" object is written through Carried; if that yields
            // null, the ordinary product is built instead.
            var product = self is not null ? Carried(self, e, placed, shape) : null;
            product ??= Product(k, Gid(e.Id), e.Name, k.ObjectType ?? type?.Name, placed,
                shape, e.Id, height, width, joineryType, null, type?.Str("ifcOperation"));
            written[e.Id] = product;
            // Placement and floor are recorded for later use only when the element was not placed
            // as joinery.
            if (jplace is null) placeOf[e.Id] = (placed, floor);
            Contain(cont, product);
            ++Elements;
            if (type is not null) TypeOf(type, k, product, mirrored, joineryType);
            // Materials are skipped when the carried ifc object already defines one; the type
            // reference key gets the mirror suffix for mirrored joinery so it matches the mirrored
            // type entry.
            if (self?["material"] is null)
            {
                (string, string)? typeRef = type is not null
                    && types.TryGetValue(mirrored ? type.Id + MirrorKey : type.Id, out var typeEntry)
                    ? (type.Id + (mirrored ? MirrorKey : ""), typeEntry.Ref)
                    : null;
                MaterialsOf(e, product, ownParts, byParts, typeRef);
            }
            if (byParts) Parts(e, k, ownParts, placed, frame, product, partItems);
            if (fittings.Count > 0) Parts(e, k, fittings, placed, frame, product, null);
            // Openings, sweeps, properties and quantities all need the product reference, so they
            // come after it is created and contained.
            Openings(e, product, placed, floor, voids);
            KeptOpenings(e, product, placed, floor);
            if (swept is not null) SweptOpenings(e, swept, product, placed, frame);
            if (swept?.Parts is { Count: > 0 }) SweptParts(e, swept, product, cont, placed, frame, ownParts);
            IReadOnlyList<(string, string)>? hostOf = host is null ? null : [("ZensarenHost", host.Id)];
            Properties(e, k, product, type, hostOf);
            Quantities(e, product, byParts);
        }

        /// <summary>
        /// A footprint needs a contour plus arcs, ellipses or holes, and at least three corners;
        /// the outer loop is listed first, followed by one loop per hole.
        /// </summary>
        string? ArcFootprint(Entity e)
        {
            var holes = OutlineHoles.Of(e);
            // Because && binds tighter than ||, this returns null when there are no arcs, ellipses
            // or holes, or when there is no contour at all.
            if (e.Attrs["arcs"] is not JsonArray && e.Attrs["ellipses"] is not JsonArray && holes.Count == 0
                || e.Attrs["contour"] is not JsonArray) return null;
            var corners = Args.StoredPoints(e.Attrs["contour"]);
            var rises = ArcOutline.Rises(e.Attrs["arcs"], corners.Count);
            var spans = EllipseEdge.Read(e.Attrs["ellipses"], corners.Count);
            if (corners.Count < 3 || rises is null && spans is null && holes.Count == 0) return null;
            if (footprint == "")
                footprint = f.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT",
                    [Step.S("FootPrint"), Step.S("Model"), "*", "*", "*", "*", model, "$", Step.E("PLAN_VIEW"), "$"]);
            return f.Add("IFCSHAPEREPRESENTATION", [footprint, Step.S("FootPrint"), Step.S("Curve2D"),
                Step.L(holes.Select(h => OutlineLoop(h.Corners, h.Rises, h.Ellipses))
                    .Prepend(OutlineLoop(corners, rises, spans)))]);
        }

        string OutlineLoop(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, IReadOnlyList<EllipseEdge>? ellipses)
        {
            // All-plain stays the indexed polycurve (no composite wrapper noise); a
            // mixed contour composes per edge — own line/arc, circle or ellipse curve.
            if (ellipses is null || ellipses.All(x => x is null)) return IndexedLoop(corners, rises);
            var segments = new List<string>();
            for (var i = 0; i < corners.Count; ++i)
            {
                // The modulo wraps the last edge back to the first corner, closing the loop.
                var (start, end) = (corners[i], corners[(i + 1) % corners.Count]);
                string body;
                if (i < ellipses.Count && ellipses[i] is { } e)
                {
                    var (from, sweep) = e.Span(start, end);
                    var axis = e.M * (1 / e.A);
                    var placed = f.Add("IFCAXIS2PLACEMENT2D", [P2(e.C),
                        f.Add("IFCDIRECTION", [Step.L(Step.R(axis.X), Step.R(axis.Y))])]);
                    var whole = f.Add("IFCELLIPSE", [placed, Step.R(e.A), Step.R(e.B)]);
                    // The ellipse is trimmed by parameter from `from` to `from + sweep`, with the
                    // sense true when the sweep is positive.
                    body = f.Add("IFCTRIMMEDCURVE", [whole, Step.L(Step.Typed("IFCPARAMETERVALUE", Step.R(from))),
                        Step.L(Step.Typed("IFCPARAMETERVALUE", Step.R(from + sweep))),
                        sweep > 0 ? ".T." : ".F.", Step.E("PARAMETER")]);
                    segments.Add(f.Add("IFCCOMPOSITECURVESEGMENT", [Step.E("CONTINUOUS"), ".T.", body]));
                    continue;
                }
                var c = ArcOutline.Edge(corners, rises, i);
                if (c.IsArc)
                {
                    // Trim parameters are angles in radians from the centre: with the centre at
                    // (0,0), start (1,0) gives 0 and end (0,1) gives π/2; the sense is true when
                    // the rise is negative.
                    var a = Math.Atan2(start.Y - c.Centre.Y, start.X - c.Centre.X);
                    var b = Math.Atan2(end.Y - c.Centre.Y, end.X - c.Centre.X);
                    var whole = f.Add("IFCCIRCLE", [f.Add("IFCAXIS2PLACEMENT2D", [P2(c.Centre), "$"]), Step.R(c.Radius)]);
                    body = f.Add("IFCTRIMMEDCURVE",
                    [
                        whole,
                        Step.L(Step.Typed("IFCPARAMETERVALUE", Step.R(a))),
                        Step.L(Step.Typed("IFCPARAMETERVALUE", Step.R(b))),
                        c.Rise < 0 ? ".T." : ".F.",
                        Step.E("PARAMETER"),
                    ]);
                }
                else body = f.Add("IFCPOLYLINE", [Step.L(P2(start), P2(end))]);
                segments.Add(f.Add("IFCCOMPOSITECURVESEGMENT", [Step.E("CONTINUOUS"), ".T.", body]));
            }
            // The second attribute is SelfIntersect, written as false.
            return f.Add("IFCCOMPOSITECURVE", [Step.L(segments), ".F."]);
        }

        /// <summary>
        /// Indices are 1-based and the last edge wraps: four corners give edges (1,2), (2,3), (3,4)
        /// and (4,1). Arc midpoints are appended after the corners, so an arc on the second edge of
        /// a square becomes (2,5,3).
        /// </summary>
        string IndexedLoop(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises)
        {
            var points = new List<Vec2>(corners);
            var segments = new List<string>();
            for (var i = 0; i < corners.Count; ++i)
            {
                var (from, to) = (i + 1, (i + 1) % corners.Count + 1);
                var edge = ArcOutline.Edge(corners, rises, i);
                if (!edge.IsArc) segments.Add(Step.Typed("IFCLINEINDEX", Step.L(from, to)));
                else
                {
                    // IfcArcIndex carries three points — the tip at its midpoint.
                    points.Add(edge.PointAt(edge.Length / 2));
                    segments.Add(Step.Typed("IFCARCINDEX", Step.L(from, points.Count, to)));
                }
            }
            var list = f.Add("IFCCARTESIANPOINTLIST2D", [Step.L(points.Select(p => Step.L(Step.R(p.X), Step.R(p.Y)))), "$"]);
            return f.Add("IFCINDEXEDPOLYCURVE", [list, Step.L(segments), ".F."]);
        }

        /// <summary>
        /// Draws an open arc axis for entities with arcs and points but no contour, excluding
        /// classes the catalog treats as paths; there is one rise per segment and no closing edge.
        /// </summary>
        string? ArcAxis(Entity e)
        {
            if (e.Attrs["arcs"] is not JsonArray
                || e.Attrs["contour"] is not null || e.Attrs["points"] is not JsonArray
                || source.Catalog.IsPath(e.Class)) return null;
            var stations = Args.StoredPoints(e.Attrs["points"]);
            if (stations.Count < 2) return null;
            if (ArcOutline.Rises(e.Attrs["arcs"], stations.Count - 1) is not { } rises) return null;
            var points = new List<Vec2>(stations);
            var segments = new List<string>();
            for (var i = 0; i + 1 < stations.Count; ++i)
            {
                var edge = new PathCurve(stations[i], stations[i + 1], rises[i]);
                // Straight segments need no extra point; an arc adds its midpoint at the end of
                // the point list, as in IndexedLoop.
                if (!edge.IsArc) { segments.Add(Step.Typed("IFCLINEINDEX", Step.L(i + 1, i + 2))); continue; }
                points.Add(edge.PointAt(edge.Length / 2));
                segments.Add(Step.Typed("IFCARCINDEX", Step.L(i + 1, points.Count, i + 2)));
            }
            var list = f.Add("IFCCARTESIANPOINTLIST2D", [Step.L(points.Select(p => Step.L(Step.R(p.X), Step.R(p.Y)))), "$"]);
            return f.Add("IFCSHAPEREPRESENTATION", [axis, Step.S("Axis"), Step.S("Curve2D"),
                Step.L(f.Add("IFCINDEXEDPOLYCURVE", [list, Step.L(segments), ".F."]))]);
        }

        /// <summary>
        /// Writes a footprint-only product from plan lines for a room divider without a body; it
        /// gets no type, materials or openings.
        /// </summary>
        void Virtual(Entity e, IReadOnlyList<PlanItem> lines)
        {
            var storey = Spatial.StoreyOf(m, e.Id);
            var (cont, place) = storey is not null && storeyRef.TryGetValue(storey.Id, out var sref)
                ? (sref, storeyPlace[storey.Id])
                : (siteRef!, sitePlace!);
            if (footprint == "")
                footprint = f.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT",
                    [Step.S("FootPrint"), Step.S("Model"), "*", "*", "*", "*", model, "$", Step.E("PLAN_VIEW"), "$"]);
            // Lines with fewer than two points are dropped, and closed lines repeat their first
            // point to close the polyline.
            var reps = lines.Where(l => l.Points.Count >= 2).Select(l =>
            {
                var pts = l.Closed ? l.Points.Concat([l.Points[0]]).ToList() : l.Points.ToList();
                return f.Add("IFCPOLYLINE", [Step.L(pts.Select(P2).ToArray())]);
            }).ToArray();
            var shape = f.Add("IFCPRODUCTDEFINITIONSHAPE", ["$", "$", Step.L(
                f.Add("IFCSHAPEREPRESENTATION", [footprint, Step.S("FootPrint"), Step.S("Curve2D"), Step.L(reps)]))]);
            var k = KindOf(e);
            var product = Product(k, Gid(e.Id), e.Name, k.ObjectType, Place(place, 0), shape, e.Id, null, null, null, null, null);
            written[e.Id] = product;
            Contain(cont, product);
            ++Elements;
            Properties(e, k, product, null, null);
            Quantities(e, product, false);
        }

        /// <summary>
        /// Asks the catalog's recess providers in order and returns the first recess found, or null
        /// if none gives one.
        /// </summary>
        Solid? RecessOf(Entity e)
        {
            foreach (var recesses in source.Catalog.All<IIfcRecesses>())
                if (recesses.RecessOf(m, source.Catalog, e) is { } recess)
                    return recess;
            return null;
        }

        /// <summary>
        /// Returns the first swept body given by a catalog provider in catalog order, or null if
        /// none gives one.
        /// </summary>
        IfcSweptBody? SweptOf(Entity e)
        {
            foreach (var bodies in source.Catalog.All<IIfcSweptBodies>())
                if (bodies.BodyOf(m, e) is { } swept)
                    return swept;
            return null;
        }
    }
}
