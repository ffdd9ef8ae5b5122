using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Ifc.Step;

namespace Zensaren.Ifc;

/// <summary>Writes the model out as an IFC file (IFC2X3/IFC4, or IFC4.3 for civil elements).</summary>
public static partial class IfcExport
{
    // ------------------------------------------------------- writer

    private sealed partial class Writer
    {
        /// <summary>The sweep already said what the part says: every corner of its profile lands on the part's own corners.</summary>
        private static bool SweepIsBody(IfcSweptBody b, List<GeometryPart> parts)
        {
            // Clips, openings or parts are written beside the sweep, so the sweep stands for the
            // body without comparing it with the mesh.
            if (b.Clips.Count > 0 || b.Openings.Count > 0 || b.Parts.Count > 0) return true;
            // Only a single part with measurable bounds can be checked. Several parts, or a solid
            // with no bounds, keep the mesh.
            if (parts.Count != 1
                || Measure.Bounds(parts[0].Solid) is not (var lo, var hi)) return false;
            var w = b.Body;
            var across = Vec3.Cross(w.Axis, w.XDir);
            var ends = new[] { w.Origin, w.Origin + w.Axis * w.Depth };
            // Every profile corner is placed at both ends of the extrusion, so a profile of 4
            // corners gives 8 points.
            var pts = w.Profile.SelectMany(q => ends.Select(o => o + w.XDir * q.X + across * q.Y)).ToList();
            // The swept corners must meet the part's bounding box on all six faces, within 1e-4.
            if (!Near(pts.Min(p => p.X), lo.X) || !Near(pts.Max(p => p.X), hi.X)
                || !Near(pts.Min(p => p.Y), lo.Y) || !Near(pts.Max(p => p.Y), hi.Y)
                || !Near(pts.Min(p => p.Z), lo.Z) || !Near(pts.Max(p => p.Z), hi.Z)) return false;
            // The sweep's volume is the outer area less the holes, times the depth. A 2 by 3
            // profile with a 1 by 1 hole and depth 4 gives (6 - 1) * 4 = 20.
            var volume = (Math.Abs(Polygon2.SignedArea(w.Profile)) - w.Holes.Sum(h => Math.Abs(Polygon2.SignedArea(h)))) * w.Depth;
            // The tolerance is relative, 1e-4 of the volume, with a floor of 1e-9 so that a volume
            // near zero can still match.
            return Math.Abs(volume - Measure.Volume(parts[0].Solid)) <= Math.Max(1e-9, volume * 1e-4);
            static bool Near(double a, double b) => Math.Abs(a - b) <= 1e-4;
        }

        /// <summary>The sweep as an extruded solid in the frame's local coordinates. A parametric section becomes a profile written once in the file and shared by every sweep of the same section.</summary>
        private string Sweep(IfcSweep w, Frame fr)
        {
            // The outer loop is turned counter-clockwise before it is written or keyed, so the
            // same section drawn either way shares one profile.
            var outer = Polygon2.EnsureCcw(w.Profile);
            string profile;
            if (w.Parametric is { } s)
            {
                // A section with no IFC form of its own is written from its corners, so the
                // corners join the key. Two such sections with the same parameters but different
                // outlines then stay apart.
                var key = s.ToJson().ToJsonString() + (s.HasIfcForm ? "" : string.Join(' ', outer.Select(q => $"{q.X:0.######},{q.Y:0.######}")));
                if (!profileDefs.TryGetValue(key, out profile!))
                {
                    // Where the section has no parametric IFC form, its polygon is written in its
                    // place under the section's name.
                    profile = ProfileIfc.Parametric(f, s, 1.0) ?? PolygonProfile(outer, w.Holes, s.Name);
                    // The unit context is created on first use and reused for every profile after
                    // it.
                    ProfileIfc.WriteProperties(f, s, profile, profileUnits ??= new(f));
                    profileDefs[key] = profile;
                }
            }
            else profile = PolygonProfile(outer, w.Holes);
            var at = fr.Local(w.Origin);
            // The origin and directions are taken into the frame's coordinates, so the extrusion
            // runs along the placement's local Z.
            var axis = f.Add("IFCAXIS2PLACEMENT3D", f.Add("IFCCARTESIANPOINT", L(R(at.X), R(at.Y), R(at.Z))), Direction(fr.Turn(w.Axis)), Direction(fr.Turn(w.XDir)));
            return f.Add("IFCEXTRUDEDAREASOLID", profile, axis, f.Add("IFCDIRECTION", "(0.,0.,1.)"), R(w.Depth));
        }

        /// <summary>A swept body's shape representation: the extrusion, cut by each clipping plane, styled with the given colour.</summary>
        private string SweptRep(IfcSweptBody b, string? hex, Frame fr)
        {
            string Dir(Vec3 n) => f.Add("IFCDIRECTION", L(R(n.X), R(n.Y), R(n.Z)));
            var item = Sweep(b.Body, fr);
            foreach (var c in b.Clips)
            {
                var at = fr.Local(c.Point);
                // The plane's normal is the clip's normal reversed. The half-space with agreement
                // flag .T. is subtracted, which keeps the side the clip's normal points away from.
                var plane = f.Add("IFCPLANE", f.Add("IFCAXIS2PLACEMENT3D", f.Add("IFCCARTESIANPOINT", L(R(at.X), R(at.Y), R(at.Z))), Dir(fr.Turn(-c.Normal)), "$"));
                // Each clip wraps the result of the previous one, so the clips apply in list order
                // and the last one is outermost.
                item = f.Add("IFCBOOLEANCLIPPINGRESULT", E("DIFFERENCE"), item, f.Add("IFCHALFSPACESOLID", plane, ".T."));
            }
            // The style is attached to the outermost item, the clipped result, not the bare
            // extrusion.
            if (hex is not null) f.Add("IFCSTYLEDITEM", item, L(Style(hex)), "$");
            // The representation type is Clipping as soon as there is one clip, otherwise
            // SweptSolid.
            return f.Add("IFCSHAPEREPRESENTATION", body, S("Body"), S(b.Clips.Count > 0 ? "Clipping" : "SweptSolid"), L(item));
        }

        /// <summary>Each opening swept out of the element, written as an IFCOPENINGELEMENT that voids it.</summary>
        private void SweptOpenings(Entity e, IfcSweptBody b, string product, string place, Frame fr)
        {
            for (int i = 0; i < b.Openings.Count; i++)
            {
                var rep = f.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", L(f.Add("IFCSHAPEREPRESENTATION", body, S("Body"), S("SweptSolid"), L(Sweep(b.Openings[i], fr)))));
                // The opening's ids are built from the element's id and its index, so they stay
                // stable only while the order of the openings stays the same.
                var cut = f.Add("IFCOPENINGELEMENT", Gid(e.Id, $"cut{i}"), "$", S("Cope"), "$", "$", Place(place), rep, "$", E("OPENING"));
                f.Add("IFCRELVOIDSELEMENT", Gid(e.Id, $"cut{i}-rel"), "$", "$", "$", product, cut);
            }
        }

        /// <summary>The body's parts as elements of their own, aggregated under an element assembly that takes the element's place in its spatial container.</summary>
        private void SweptParts(Entity e, IfcSweptBody b, string product, string spatial, string place, Frame fr, List<GeometryPart> parts)
        {
            // The element itself is the first child of the assembly, ahead of its parts.
            var children = new List<string> { product };
            // Every part takes the colour and material of the first geometry part. The caller must
            // pass at least one part.
            var color = parts[0].Color;
            var material = parts[0].Material;
            foreach (var part in b.Parts)
            {
                var items = part.Items.Select(w => Sweep(w, fr)).ToList();
                foreach (var item in items) f.Add("IFCSTYLEDITEM", item, L(Style(color)), "$");
                var rep = f.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", L(f.Add("IFCSHAPEREPRESENTATION", body, S("Body"), S("SweptSolid"), L(items))));
                var id = Product(new(part.Class, part.Predefined, part.ObjectType), Gid(e.Id, part.Key), part.Name, part.ObjectType, Place(place), rep, e.Id + "/" + part.Key);
                if (material is not null) UseMaterial(material, id);
                // Parts are recorded by element id and part key, so a repeated key overwrites the
                // earlier reference.
                partRefs[(e.Id, part.Key)] = id;
                children.Add(id);
                PartCount++;
            }
            var assembly = f.Add("IFCELEMENTASSEMBLY", Gid(e.Id, "assembly"), "$", S(e.Name), "$", S(b.Assembly), Place(place), "$", S(e.Id + "/assembly"), E("FACTORY"), E("USERDEFINED"));
            // The element is taken out of every container before the assembly is contained.
            // Otherwise it would sit both in a storey and inside the assembly.
            foreach (var owned in contained.Values) owned.Remove(product);
            Contain(spatial, assembly);
            f.Add("IFCRELAGGREGATES", Gid(e.Id, "assembly-parts"), "$", "$", "$", assembly, L(children));
        }

        /// <summary>A room's outline, with its islands as voids, extruded to its height and written as an IfcSpace with its properties and quantities.</summary>
        private void Space(Entity e)
        {
            var g = source.Geometry(e.Id);
            var planItems = g?.Plan ?? Array.Empty<PlanItem>();
            var room = planItems.FirstOrDefault(p => p.Kind == "room")?.Points;
            // A room needs a closed outline of at least three points. Without one it is reported
            // and skipped.
            if (room is null || room.Count < 3)
            {
                Notes.Add($"„{e.Name}” has no outline and was not exported.");
                return;
            }
            var islands = planItems
              .Where(p => p.Kind == "roomIsland" && p.Points.Count >= 3)
              .Select(p => p.Points).ToList();
            // A room with no storey, or with a storey that was not written, goes under the
            // building at the site's placement with z = 0.
            var parent = Spatial.StoreyOf(m, e.Id);
            string level, place; double z;
            (level, place, z) = parent is not null && storeyRef.TryGetValue(parent.Id, out var found)
              ? (found, storeyPlace[parent.Id], storeyZ[parent.Id])
              : (buildingRef, sitePlace, 0.0);

            // The height of the room's geometry, or else its own clear height, or else its storey's height.
            var height = g!.Parts.Select(p => Measure.Bounds(p.Solid))
                               .OfType<(Vec3 Low, Vec3 High)>()
                               .Select(b => b.High.Z - b.Low.Z)
                               .DefaultIfEmpty(e.NumOrNull("height") ?? parent?.NumOrNull("height") ?? 3.0).Max();
            // An auto room ignores the drawn arcs and curves and keeps the plain polygon.
            var rises = !e.Bool("auto") ? ArcOutline.RisesOf(e, "contour", "arcs") : null;
            var curves = !e.Bool("auto") ? EllipseEdge.Of(e, "contour") : null;
            // With no arcs or ellipses the outline is written as a polyline. Otherwise the contour
            // corners are joined with their arcs and curves.
            var profile = rises is null && curves is null ? ClosedPolyline(Polygon2.EnsureCcw(room))
              : OutlineLoop(ArcOutline.CornersOf(e, "contour"), rises, curves);
            var shape = islands.Count == 0
              ? f.Add("IFCARBITRARYCLOSEDPROFILEDEF", E("AREA"), "$", profile)
              : f.Add("IFCARBITRARYPROFILEDEFWITHVOIDS", E("AREA"), "$", profile,
                  L(islands.Select(i => ClosedPolyline(Enumerable.Reverse(Polygon2.EnsureCcw(i)).ToList()))));
            // The extrusion starts at the space's own origin. The base offset goes into the
            // placement instead.
            var axis = f.Add("IFCAXIS2PLACEMENT3D", f.Add("IFCCARTESIANPOINT", "(0.,0.,0.)"), "$", "$");
            var slab = f.Add("IFCEXTRUDEDAREASOLID", shape, axis, f.Add("IFCDIRECTION", "(0.,0.,1.)"), R(height));
            // Without geometry parts, the space takes the fixed colour #9ec5e8.
            f.Add("IFCSTYLEDITEM", slab, L(Style(g.Parts.FirstOrDefault()?.Color ?? "#9ec5e8")), "$");
            var rep = f.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", L(f.Add("IFCSHAPEREPRESENTATION", body, S("Body"), S("SweptSolid"), L(slab))));
            var baseZ = e.Num("baseOffset", 0.0);
            var spacePlace = Place(place, baseZ);
            // The room's number and function as the builder stated them.
            var number = e.Str("number");
            // An empty number counts as no number, so the name stands in for it.
            var reference = number is { Length: > 0 } given ? given : null;
            var function = e.Str("function");
            var longName = function is { Length: > 0 } stated ? stated : null;
            var sp = f.Add("IFCSPACE", Gid(e.Id), "$", S(reference ?? e.Name), "$", S(longName), spacePlace, rep, S(e.Name), E("ELEMENT"), E("SPACE"), "$");
            written[e.Id] = sp;
            placeOf[e.Id] = (spacePlace, z);
            (spaces.TryGetValue(level, out var on) ? on : spaces[level] = new()).Add(sp);
            Elements++;
            // IfcSpace.Reference is the room's number, where it has one.
            var common = new List<(string, string)> { ("IsExternal", Typed("IFCBOOLEAN", ".F.")) };
            // Reference goes first in the property set, ahead of IsExternal.
            if (reference is not null) common.Insert(0, ("Reference", Typed("IFCIDENTIFIER", S(reference))));
            Define(sp, f.Add("IFCPROPERTYSET", Gid(e.Id, "common"), "$", S("Pset_SpaceCommon"), "$", L(CommonWith(e, "Pset_SpaceCommon", common))), Gid(e.Id, "common-rel"));
            Define(sp, IntentOf(e, Gid(e.Id, "Pset_Zensaren_Intent"), new Kind("IfcSpace", "SPACE", null), null, null), Gid(e.Id, "intent-rel"));
            var ps = ParamsOf(e, Gid(e.Id, ParamsKey));
            if (ps is not null) Define(sp, ps, Gid(e.Id, "params-rel"));
            NamedSets(e, sp, "Pset_SpaceCommon", new HashSet<string>());
            Quantities(e, sp, false);
        }

        /// The storey a door or hatch hangs on (its wall's, not the declaration's). null: unresolved.
        private Entity? HostStorey(Entity e)
        {
            // The storey is resolved through the filled opening to the wall it voids. Either link
            // missing gives null.
            return m.RelatingOf(e.Id, "IfcRelFillsElement") is { } f && m.RelatingOf(f.Id, "IfcRelVoidsElement") is { } w
              ? Spatial.StoreyOf(m, w.Id) : null;
        }

        private Kind KindOf(Entity e)
        {
            // A per-item IFC class hint ("exportAs"); otherwise the entity's own class.
            var tag = e.Str("exportAs");
            // A hint counts only when it is longer than three characters and begins with "Ifc"
            // exactly. Otherwise the entity's own class is used.
            var cls = tag is not null and not "" && tag.Length > 3 && tag.StartsWith("Ifc", StringComparison.Ordinal) ? tag : e.Class;
            // Civil classes only IFC4.3 can name: outside it, a proxy or a slab.
            if (cls == "IfcEarthworksCut" && !options.Ifc43)
                return new("IfcBuildingElementProxy", "USERDEFINED", e.PredefinedType == "TRENCH" ? "Trench" : "Earthworks cut");
            if (cls == "IfcPavement" && !options.Ifc43) return new("IfcSlab", "USERDEFINED", "Pavement");
            if (cls == "IfcGeographicElement" && e.PredefinedType == "VEGETATION" && options.Ifc43)
                return new(cls, "VEGETATION", null);
            // IFC4.3 has its own classes and predefined types; unknown classes become a proxy.
            string[]? types;
            // In IFC4.3 its own table wins. Classes found in neither table become a proxy carrying
            // the class name as object type.
            if (options.Ifc43 && Classes43.TryGetValue(cls, out var c43)) types = c43;
            else if (cls == "IfcElementAssembly") types = AssemblyTypes4;
            else if (!Classes.TryGetValue(cls, out types)) return new("IfcBuildingElementProxy", "USERDEFINED", cls);
            // A class listed with no predefined types is written without one, with an empty
            // predefined value.
            if (types is null) return new(cls, "", null);
            // A roof without a predefined type takes it from its shape.
            string? t = e.PredefinedType?.ToUpperInvariant();
            t ??= cls == "IfcRoof" ? e.Str("shape") switch
            {
                "flat" => "FLAT_ROOF", "gable" => "GABLE_ROOF", "hip" => "HIP_ROOF",
                "mansard" => "MANSARD_ROOF", "shed" => "SHED_ROOF", "barrel" => "BARREL_ROOF",
                _ => null,
            } : null;
            t ??= cls == "IfcGeographicElement" ? "TERRAIN" : null;
            // If no type is found, NOTDEFINED is used.
            if (t is null) return new(cls, "NOTDEFINED", null);
            if (t == "USERDEFINED") return new(cls, t, e.Str("objectType"));
            // A type the class does not list becomes USERDEFINED, and the given type is kept as
            // the object type.
            return types.Contains(t) || t == "NOTDEFINED" ? new(cls, t, e.Str("objectType")) : new(cls, "USERDEFINED", t);
        }

        /// A flight's riser and tread counts and dimensions from the named quantity set, or null where there is none.
        private StairFlightNumbers? FlightOf(Entity e, string key)
        {
            var set = source.Quantities(e.Id).FirstOrDefault(q => q.Name == key);
            if (set == null) return null;
            double? n(string name) => set.Quantities.FirstOrDefault(q => q.Name == name)?.Value;
            // The counts are cast to whole numbers, so a fractional count is cut toward zero.
            return new((int?)n("NumberOfRiser"), (int?)n("NumberOfTreads"), n("RiserHeight"), n("TreadLength"));
        }

        /// An element's product entity: the common head, then the attributes its class adds — a door's or window's size,
        /// type and operation, an assembly's or fastener's type, a stair flight's counts and dimensions.
        private string Product(Kind k, string gid, string name, string? objectType, string place, string shape, string tag,
          double? height = null, double? width = null, IfcJoineryType? terms = null, StairFlightNumbers? flight = null, string? operationOfType = null)
        {
            string[] head = [gid, "$", S(name), "$", S(objectType), place, shape, S(tag)];
            var kind = k.Class.ToUpperInvariant();
            // Joinery terms are chosen for the edition. Their operation comes before the type's
            // own operation, then NOTDEFINED.
            var joineryTerms = terms?.In(options.Ifc43);
            var operation = E(joineryTerms?.Operation ?? operationOfType ?? "NOTDEFINED");
            var joinery = S(joineryTerms?.UserDefined);
            return k.Class switch
            {
                "IfcDoor" => f.Add(kind, [.. head, Opt(height), Opt(width), E(k.Predefined), operation, joinery]),
                "IfcWindow" => f.Add(kind, [.. head, Opt(height), Opt(width), E(k.Predefined), operation, joinery]),
                "IfcElementAssembly" => f.Add(kind, [.. head, "$", E(k.Predefined)]),
                "IfcMechanicalFastener" => f.Add(kind, [.. head, "$", "$", E(k.Predefined)]),
                // Riser and tread counts are written as integers, then the dimensions and the predefined type.
                "IfcStairFlight" => f.Add(kind, [.. head,
                        flight?.Risers?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "$",
                        flight?.Treads?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "$",
                        Opt(flight?.RiserHeight), Opt(flight?.TreadLength), E(k.Predefined)]),
                _ => k.Predefined.Length == 0 ? f.Add(kind, head) : f.Add(kind, [.. head, E(k.Predefined)]),
            };
        }

        /// An element whose source carries its IFC class and arguments, written as carried: the entity's id, name,
        /// placement and shape in their places and every other argument as given — or <c>null</c> where the source
        /// carries no class or fewer than eight arguments.
        private string? Carried(System.Text.Json.Nodes.JsonObject src, Entity e, string place, string shape)
        {
            // Eight arguments are the least needed, because the placement and shape sit at
            // positions 5 and 6.
            if (IfcCarry.Writer.ClassOf(src) is not (var name, var count) || count < 8) return null;
            var args = new string?[count];
            for (var i = 0; i < count; i++)
                args[i] = i switch
                {
                    0 => Gid(e.Id), // GlobalId
                    1 => "$", // OwnerHistory
                    2 => S(e.Name),
                    5 => place,
                    6 => shape,
                    _ => IfcCarry.Writer.ArgOf(src, i) ?? "$",
                };
            return f.Add(name, args);
        }
    }
}
