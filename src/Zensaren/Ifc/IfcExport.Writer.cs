using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Ifc.Step;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    /// <summary>The file written, how many elements it holds, and what was left out.</summary>
    public sealed record Result(string Text, int Elements, int Parts, IReadOnlyList<string> Notes);

    /// <summary>The model as an IFC file: the project, its site, building and storeys, each element with its body,
    /// type, materials, openings, properties and quantities, and the style sheet's property set.</summary>
    public static Result Export(IModelView m, ExportSource source, ExportOptions options, string name)
    {
        var w = new Writer(m, source, options);
        w.Run(name);
        return new Result(w.f.File(options.Schema, name, DateTime.UtcNow), w.Elements, w.PartCount, w.Notes);
    }

    /// <summary>The element classes the export knows, as IFC spells them.</summary>
    public static IEnumerable<string> ClassNames => Writer.Classes.Keys.Union(Writer.Classes43.Keys);

    private sealed partial class Writer
    {
        public const string MirrorKey = "/mirrored";
        public const string ParamsKey = "Pset_Zensaren_Parameters";

        public readonly StepWriter f = new();
        private readonly IModelView m;
        private readonly ExportSource source;
        private readonly ExportOptions options;
        public readonly List<string> Notes = [];
        public int Elements, PartCount;

        private readonly Dictionary<string, string> written = [];
        private readonly Dictionary<string, string> storeyRef = [], storeyPlace = [];
        private readonly Dictionary<string, double> storeyZ = [];
        private string siteRef = "", sitePlace = "", buildingRef = "";
        private readonly Dictionary<string, List<string>> contained = [];
        private readonly Dictionary<string, (string Place, double Z)> placeOf = [];
        private readonly Dictionary<string, string> maps = [];
        private readonly Dictionary<string, (string Ref, List<string> Products)> types = [];
        private readonly Dictionary<string, string> profileDefs = [];
        private ProfileIfc.Units? profileUnits;
        private readonly Dictionary<(string, string), string> partRefs = [];
        private readonly Dictionary<string, List<string>> spaces = [];
        private string footprint = "", plan = "";
        private string model = "", axis = "", body = "";
        private readonly Dictionary<string, string> styles = [], materials = [];
        private readonly Dictionary<string, List<string>> materialUse = [];
        private readonly List<(string Opening, string Fill)> fills = [];

        public Writer(IModelView m, ExportSource source, ExportOptions options) { this.m = m; this.source = source; this.options = options; }

        public void Run(string name)
        {
            Head();
            var voids = new Voids(source);
            // Openings are written with the element they void.
            foreach (var e in m.Entities)
                if (InPhase(e) && e.Class is not ("IfcProject" or "IfcSite" or "IfcBuilding" or Spatial.Storey or "IfcOpeningElement"))
                    Element(e, voids);
            CurtainWallParts();
            foreach (var (opening, fill) in fills)
                if (written.TryGetValue(fill, out var product))
                    f.Add("IFCRELFILLSELEMENT", Gid(opening, "fill"), "$", "$", "$", written[opening], product);
            foreach (var (cont, products) in contained)
                if (products.Count > 0)
                    f.Add("IFCRELCONTAINEDINSPATIALSTRUCTURE", Gid(cont, "contains"), "$", "$", "$", L(products), cont);
            foreach (var (level, list) in spaces)
                f.Add("IFCRELAGGREGATES", Gid(level, "spaces"), "$", "$", "$", level, L(list));
            foreach (var (type, products) in types.Values)
                f.Add("IFCRELDEFINESBYTYPE", Gid(type, "objects"), "$", "$", "$", L(products), type);
            foreach (var (material, products) in materialUse)
                f.Add("IFCRELASSOCIATESMATERIAL", Gid(material, "use"), "$", "$", "$", L(products), material);
            // The style sheet beside the file, as Bonsai finds it.
            var (css, patterns) = BonsaiStyles.FileNames(name);
            var sheet = f.Add("IFCPROPERTYSET", Gid("project", "styles"), "$", S(BonsaiStyles.SetName), "$", L(
                f.Add("IFCPROPERTYSINGLEVALUE", S(BonsaiStyles.StylesheetKey), "$", Typed("IFCTEXT", S(css)), "$"),
                f.Add("IFCPROPERTYSINGLEVALUE", S(BonsaiStyles.PatternsKey), "$", Typed("IFCTEXT", S(patterns)), "$")));
            Define(projectRef, sheet, Gid("project", "styles-rel"));
        }

        private string projectRef = "";

        /// <summary>The project with its units and contexts, the site, the building and the storeys from the lowest up.</summary>
        private void Head()
        {
            var origin = f.Add("IFCAXIS2PLACEMENT3D", f.Add("IFCCARTESIANPOINT", "(0.,0.,0.)"), "$", "$");
            model = f.Add("IFCGEOMETRICREPRESENTATIONCONTEXT", "$", S("Model"), "3", "1.E-05", origin, "$");
            body = f.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", S("Body"), S("Model"), "*", "*", "*", "*", model, "$", E("MODEL_VIEW"), "$");
            axis = f.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", S("Axis"), S("Model"), "*", "*", "*", "*", model, "$", E("GRAPH_VIEW"), "$");
            var units = f.Add("IFCUNITASSIGNMENT", L(
                f.Add("IFCSIUNIT", "*", E("LENGTHUNIT"), "$", E("METRE")),
                f.Add("IFCSIUNIT", "*", E("AREAUNIT"), "$", E("SQUARE_METRE")),
                f.Add("IFCSIUNIT", "*", E("VOLUMEUNIT"), "$", E("CUBIC_METRE")),
                // Arcs and ellipses are trimmed by parameters in radians.
                f.Add("IFCSIUNIT", "*", E("PLANEANGLEUNIT"), "$", E("RADIAN")),
                f.Add("IFCSIUNIT", "*", E("MASSUNIT"), E("KILO"), E("GRAM"))));
            var project = Spatial.Project(m);
            projectRef = f.Add("IFCPROJECT", Gid(project?.Id ?? "project"), "$", S(project?.Name ?? "Project"), "$", "$", "$", "$", L(model), units);
            var site = m.OfClass("IfcSite").FirstOrDefault();
            sitePlace = f.Add("IFCLOCALPLACEMENT", "$", origin);
            siteRef = f.Add("IFCSITE", Gid(site?.Id ?? "site"), "$", S(site?.Name ?? "Site"), "$", "$", sitePlace, "$", "$", E("ELEMENT"), "$", "$", "$", "$", "$");
            var building = m.OfClass("IfcBuilding").FirstOrDefault();
            var buildingPlace = Place(sitePlace);
            buildingRef = f.Add("IFCBUILDING", Gid(building?.Id ?? "building"), "$", S(building?.Name ?? "Building"), "$", "$", buildingPlace, "$", "$", E("ELEMENT"), "$", "$", "$");
            f.Add("IFCRELAGGREGATES", Gid(projectRef, "site"), "$", "$", "$", projectRef, L(siteRef));
            f.Add("IFCRELAGGREGATES", Gid(siteRef, "building"), "$", "$", "$", siteRef, L(buildingRef));
            var storeys = new List<string>();
            foreach (var s in Spatial.Storeys(m))
            {
                double z = s.Num("elevation");
                var place = Place(buildingPlace, z);
                var r = f.Add("IFCBUILDINGSTOREY", Gid(s.Id), "$", S(s.Name), "$", "$", place, "$", "$", E("ELEMENT"), R(z));
                storeyRef[s.Id] = r; storeyPlace[s.Id] = place; storeyZ[s.Id] = z;
                storeys.Add(r);
            }
            if (storeys.Count > 0) f.Add("IFCRELAGGREGATES", Gid(buildingRef, "storeys"), "$", "$", "$", buildingRef, L(storeys));
        }

        /// <summary>Whether the element stands in the phase exported: one demolished is left out.</summary>
        private static bool InPhase(Entity e) => e.Str("phase") != "demolished";

        /// <summary>An IFC GlobalId, quoted: the element's own where it is one, else one made from the id (and what
        /// the instance is of it), the same in every export.</summary>
        private string Gid(string id, string? suffix = null)
        {
            if (suffix is null && GlobalId.IsValid(id)) { issued.Add(id); return S(id); }
            string key = suffix is null ? id : id + "/" + suffix, g;
            // One made that an element keeps as its own (read from another project), or one given out already,
            // is made again from the key once more.
            do { g = Compress(MD5.HashData(Encoding.UTF8.GetBytes(key))); key += "+"; } while (m.Get(g) is not null || !issued.Add(g));
            return S(g);
        }

        private readonly HashSet<string> issued = [];

        /// <summary>128 bits in IFC's 22 characters: 2 bits, then 21 of 6 bits, high first.</summary>
        private static string Compress(byte[] bits)
        {
            var n = new System.Numerics.BigInteger(bits, isUnsigned: true, isBigEndian: true);
            var c = new char[22];
            for (int i = 21; i >= 0; i--) { c[i] = GlobalId.Alphabet[(int)(n % 64)]; n /= 64; }
            return new string(c);
        }

        private string Place(string relativeTo, double z = 0) =>
            f.Add("IFCLOCALPLACEMENT", relativeTo, f.Add("IFCAXIS2PLACEMENT3D", f.Add("IFCCARTESIANPOINT", L(R(0), R(0), R(z))), "$", "$"));

        private void Contain(string container, string product) =>
            (contained.TryGetValue(container, out var list) ? list : contained[container] = []).Add(product);

        /// <summary>The railway part an element along an alignment stands in (IFC4.3): none, since no element of this
        /// build is laid along one.</summary>
        private string? RailwayPart(Entity e) => null;

        /// <summary>A placement along an alignment: none is written, the alignments being kept as their layouts only.</summary>
        private (string, Frame)? LinearPlace(Entity e) => null;

        private string JoineryPlace(string place, JoineryPlacement j, double floor) =>
            f.Add("IFCLOCALPLACEMENT", place, f.Add("IFCAXIS2PLACEMENT3D",
                f.Add("IFCCARTESIANPOINT", L(R(j.Origin.X), R(j.Origin.Y), R(j.Origin.Z - floor))), Direction(j.Z), Direction(j.X)));

        /// <summary>A model point in a door's or window's own placement.</summary>
        private static Vec3 Local(JoineryPlacement j, Vec3 v) => new Frame(j.Origin, j.X, Vec3.Cross(j.Z, j.X), j.Z).Local(v);

        /// <summary>The type's representation map, where the type has a shared body: none here, the modules giving
        /// each element its own body.</summary>
        private string? TypeMap(Entity type) => maps.GetValueOrDefault(type.Id);

        /// <summary>An element drawn from a shared body: a mapped item of the body's map.</summary>
        private string? Mapped(GeometryInstance shared, double floor)
        {
            if (!maps.TryGetValue(shared.Body, out var map))
            {
                var items = shared.Parts.Select(p => Brep(p.Solid, StyleKey(p), Frame.AtZ(0))).ToList();
                if (items.Count == 0) return null;
                var rep = f.Add("IFCSHAPEREPRESENTATION", body, S("Body"), S("Brep"), L(items));
                maps[shared.Body] = map = f.Add("IFCREPRESENTATIONMAP", f.Add("IFCAXIS2PLACEMENT3D", f.Add("IFCCARTESIANPOINT", "(0.,0.,0.)"), "$", "$"), rep);
            }
            var at = shared.Local ?? default;
            var item = f.Add("IFCMAPPEDITEM", map, f.Add("IFCCARTESIANTRANSFORMATIONOPERATOR3D", "$", "$",
                f.Add("IFCCARTESIANPOINT", L(R(at.X), R(at.Y), R(at.Z - floor))), "$", "$"));
            return f.Add("IFCSHAPEREPRESENTATION", body, S("Body"), S("MappedRepresentation"), L(item));
        }

        private string BodyOf(IEnumerable<string> items) => f.Add("IFCSHAPEREPRESENTATION", body, S("Body"), S("Brep"), L(items));

        private string Brep(Solid s, string style, Frame fr) => Brep(s, style, fr.Local);

        /// <summary>A solid as a faceted boundary: its corners once each, a loop per face and hole; styled.</summary>
        private string Brep(Solid s, string style, Func<Vec3, Vec3> local)
        {
            var points = s.Vertices.Select(v => local(v)).Select(p => f.Add("IFCCARTESIANPOINT", L(R(p.X), R(p.Y), R(p.Z)))).ToArray();
            string Loop(int[] loop) => f.Add("IFCPOLYLOOP", L(loop.Select(i => points[i])));
            var faces = s.Faces.Where(x => x.Outer.Length >= 3).Select(x => f.Add("IFCFACE", L(x.Holes.Where(h => h.Length >= 3)
                .Select(h => f.Add("IFCFACEBOUND", Loop(h), ".T.")).Prepend(f.Add("IFCFACEOUTERBOUND", Loop(x.Outer), ".T."))))).ToList();
            var brep = f.Add("IFCFACETEDBREP", f.Add("IFCCLOSEDSHELL", L(faces)));
            f.Add("IFCSTYLEDITEM", brep, L(Style(style)), "$");
            return brep;
        }

        private static string StyleKey(GeometryPart p) => p.Color;

        /// <summary>A colour's surface style (#rrggbb), written once.</summary>
        private string Style(string hex)
        {
            if (styles.TryGetValue(hex, out var style)) return style;
            var (r, g, b) = Zensaren.Mesh.MeshScene.Rgb(hex);
            var colour = f.Add("IFCCOLOURRGB", "$", R(Math.Round(r, 4)), R(Math.Round(g, 4)), R(Math.Round(b, 4)));
            return styles[hex] = f.Add("IFCSURFACESTYLE", S(hex), E("BOTH"), L(f.Add("IFCSURFACESTYLESHADING", colour, "$")));
        }

        /// <summary>A path element's axis (a wall's, a beam's): its line from start to end.</summary>
        private string? AxisOf(Entity e)
        {
            if (source.Catalog.All<IPathElements>().FirstOrDefault(p => p.Is(e)) is not { } path) return null;
            var (a, b) = path.Axis(m, e);
            if ((b - a).Length < 1e-9) return null;
            return f.Add("IFCSHAPEREPRESENTATION", axis, S("Axis"), S("Curve2D"), L(f.Add("IFCPOLYLINE", L(P2(a), P2(b)))));
        }

        /// <summary>The lines the element draws of itself in plan, as 2D annotation of the plan context.</summary>
        private IEnumerable<string> Plan2dOf(Entity e)
        {
            var lines = source.Geometry(e.Id)?.Plan?.Where(l => l.Points.Count >= 2).ToList();
            if (lines is not { Count: > 0 }) yield break;
            if (plan == "")
                plan = f.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", S("Annotation"), S("Plan"), "*", "*", "*", "*", model, "$", E("PLAN_VIEW"), "$");
            yield return f.Add("IFCSHAPEREPRESENTATION", plan, S("Annotation"), S("Annotation2D"), L(lines.Select(l =>
                f.Add("IFCPOLYLINE", L((l.Closed ? l.Points.Append(l.Points[0]) : l.Points).Select(P2))))));
        }

        /// <summary>A door's or window's overall width and height: its own, the opening's it fills, or its type's.</summary>
        private (double? Width, double? Height) Overall(Entity e, Entity? type)
        {
            var o = m.RelatingOf(e.Id, "IfcRelFillsElement");
            return (e.NumOrNull("width") ?? o?.NumOrNull("width") ?? type?.NumOrNull("width"), e.NumOrNull("height") ?? o?.NumOrNull("height") ?? type?.NumOrNull("height"));
        }

        /// <summary>The element's type, written once (once more for its mirror image), with the elements of it.</summary>
        private void TypeOf(Entity type, Kind k, string product, bool mirrored, IfcJoineryType? joinery)
        {
            string key = type.Id + (mirrored ? MirrorKey : "");
            if (!types.TryGetValue(key, out var t))
            {
                string cls = (k.Class == "IfcBuildingElementProxy" ? "IfcBuildingElementProxy" : k.Class) + "Type";
                string predefined = k.Predefined.Length == 0 ? "NOTDEFINED" : k.Predefined;
                string[] head = [Gid(type.Id, mirrored ? "mirrored" : null), "$", S(type.Name + (mirrored ? " (mirrored)" : "")), "$", "$", "$", "$", S(type.Id), "$"];
                var terms = joinery?.In(options.Ifc43);
                string r = cls switch
                {
                    "IfcDoorType" or "IfcWindowType" => f.Add(cls, [.. head, E(predefined), E(terms?.Operation ?? "NOTDEFINED"), ".F.", S(terms?.UserDefined)]),
                    "IfcGeographicElementType" or "IfcBuildingElementProxyType" or "IfcWallType" or "IfcSlabType" or "IfcColumnType" or "IfcBeamType"
                        or "IfcFootingType" or "IfcRoofType" or "IfcStairType" or "IfcStairFlightType" or "IfcRailingType" or "IfcRampType" or "IfcCoveringType"
                        or "IfcCurtainWallType" or "IfcPlateType" or "IfcMemberType" or "IfcFurnitureType" or "IfcPileType" or "IfcPavementType"
                        or "IfcCableCarrierSegmentType" or "IfcPipeSegmentType" or "IfcDuctSegmentType" or "IfcElementAssemblyType" => f.Add(cls, [.. head, E(predefined)]),
                    _ => f.Add("IfcBuildingElementProxyType", [.. head, E("USERDEFINED")]),
                };
                types[key] = t = (r, []);
            }
            t.Products.Add(product);
        }

        /// <summary>The element's materials: one is associated as it is, several as a constituent set.</summary>
        private void MaterialsOf(Entity e, string product, List<GeometryPart> parts, bool byParts, (string Key, string Type)? typeRef)
        {
            var ids = parts.Select(p => p.Material).OfType<string>().Where(id => m.Get(id) is { Class: Materials.Class }).Distinct().ToList();
            if (ids.Count == 0) return;
            if (ids.Count == 1) { UseMaterial(ids[0], product); return; }
            string key = string.Join("|", ids);
            if (!materials.TryGetValue(key, out var set))
                materials[key] = set = f.Add("IFCMATERIALCONSTITUENTSET", S(e.Name), "$", L(ids.Select(id =>
                    f.Add("IFCMATERIALCONSTITUENT", S(m.Get(id)!.Name), "$", Material(id), "$", "$"))));
            (materialUse.TryGetValue(set, out var list) ? list : materialUse[set] = []).Add(product);
        }

        private string Material(string id)
        {
            if (!materials.TryGetValue(id, out var r))
                materials[id] = r = f.Add("IFCMATERIAL", S(m.Get(id)?.Name ?? id), "$", "$");
            return r;
        }

        private void UseMaterial(string id, string product)
        {
            if (m.Get(id) is not { Class: Materials.Class }) return;
            var r = Material(id);
            (materialUse.TryGetValue(r, out var list) ? list : materialUse[r] = []).Add(product);
        }

        /// <summary>An element exported by parts: each part a product of its own under the element.</summary>
        private void Parts(Entity e, Kind k, List<GeometryPart> parts, string place, Frame frame, string product, List<string?>? items)
        {
            var children = new List<string>();
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                var item = items?[i] ?? Brep(p.Solid, StyleKey(p), frame);
                var shape = f.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", L(BodyOf([item])));
                var part = k.Class == "IfcStair" && p.Key.StartsWith("flight:", StringComparison.Ordinal)
                    ? Product(new("IfcStairFlight", "STRAIGHT", null), Gid(e.Id, p.Key), p.Name, null, Place(place), shape, e.Id + "/" + p.Key,
                        flight: FlightOf(e, "Qto_StairFlightBaseQuantities"))
                    : f.Add("IFCBUILDINGELEMENTPART", Gid(e.Id, p.Key), "$", S(p.Name), "$", "$", Place(place), shape, S(e.Id + "/" + p.Key), E("NOTDEFINED"));
                if (p.Material is not null) UseMaterial(p.Material, part);
                partRefs[(e.Id, p.Key)] = part;
                children.Add(part);
                PartCount++;
            }
            f.Add("IFCRELAGGREGATES", Gid(e.Id, "parts"), "$", "$", "$", product, L(children));
        }

        /// <summary>The openings voiding the element: each its cut shape, and what fills it.</summary>
        private void Openings(Entity e, string product, string place, double floor, IVoidShapes voids)
        {
            // Only openings: a path or a platform that voids a terrain is an element of its own.
            foreach (var opening in m.RelatedOf(e.Id, "IfcRelVoidsElement").Where(o => o.Class == "IfcOpeningElement"))
            {
                if (written.ContainsKey(opening.Id) || voids.ShapeOf(m, opening) is not { } solid) continue;
                var shape = f.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", L(BodyOf([Brep(solid, "#ffffff", Frame.AtZ(floor))])));
                var r = f.Add("IFCOPENINGELEMENT", Gid(opening.Id), "$", S(opening.Name), "$", "$", Place(place), shape, S(opening.Id), E("OPENING"));
                written[opening.Id] = r;
                f.Add("IFCRELVOIDSELEMENT", Gid(opening.Id, "voids"), "$", "$", "$", product, r);
                foreach (var fill in m.RelatedOf(opening.Id, "IfcRelFillsElement")) fills.Add((opening.Id, fill.Id));
            }
        }

        /// <summary>The recess the element leaves in its host (a module says it): an opening of kind RECESS.</summary>
        private void KeptOpenings(Entity e, string product, string place, double floor)
        {
            if (m.RelatingOf(e.Id, "IfcRelFillsElement") is not null || RecessOf(e) is not { } recess) return;
            var host = m.RelatingOf(e.Id, "IfcRelVoidsElement") is { } h && written.TryGetValue(h.Id, out var hr) ? hr : null;
            if (host is null) return;
            var shape = f.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", L(BodyOf([Brep(recess, "#ffffff", Frame.AtZ(floor))])));
            var r = f.Add("IFCOPENINGELEMENT", Gid(e.Id, "recess"), "$", S(e.Name), "$", "$", Place(place), shape, "$", E("RECESS"));
            f.Add("IFCRELVOIDSELEMENT", Gid(e.Id, "recess-rel"), "$", "$", "$", host, r);
        }

        /// <summary>The element's property sets: its class's common set, what Zensaren means by it, its parameters
        /// and its own named sets.</summary>
        private void Properties(Entity e, Kind k, string product, Entity? type, IReadOnlyList<(string, string)>? extra)
        {
            string common = "Pset_" + k.Class[3..] + "Common";
            var list = CommonWith(e, common, []).ToList();
            if (list.Count > 0) Define(product, f.Add("IFCPROPERTYSET", Gid(e.Id, "common"), "$", S(common), "$", L(list)), Gid(e.Id, "common-rel"));
            Define(product, IntentOf(e, Gid(e.Id, "Pset_Zensaren_Intent"), k, type, extra), Gid(e.Id, "intent-rel"));
            if (ParamsOf(e, Gid(e.Id, ParamsKey)) is { } ps) Define(product, ps, Gid(e.Id, "params-rel"));
            NamedSets(e, product, common, []);
        }

        /// <summary>The element's quantities, set by set.</summary>
        private void Quantities(Entity e, string product, bool byParts)
        {
            foreach (var set in source.Quantities(e.Id))
            {
                var items = set.Quantities.Where(q => double.IsFinite(q.Value)).Select(q => q.Kind.ToUpperInvariant() switch
                {
                    "LENGTH" => f.Add("IFCQUANTITYLENGTH", S(q.Name), "$", "$", R(q.Value), "$"),
                    "AREA" => f.Add("IFCQUANTITYAREA", S(q.Name), "$", "$", R(q.Value), "$"),
                    "VOLUME" => f.Add("IFCQUANTITYVOLUME", S(q.Name), "$", "$", R(q.Value), "$"),
                    "WEIGHT" or "MASS" => f.Add("IFCQUANTITYWEIGHT", S(q.Name), "$", "$", R(q.Value), "$"),
                    _ => f.Add("IFCQUANTITYCOUNT", S(q.Name), "$", "$", R(q.Value), "$"),
                }).ToList();
                if (items.Count == 0) continue;
                string key = set.Key is null ? set.Name : set.Name + "/" + set.Key;
                Define(product, f.Add("IFCELEMENTQUANTITY", Gid(e.Id, key), "$", S(set.Name), "$", "$", L(items)), Gid(e.Id, key + "-rel"));
            }
        }

        private void Define(string product, string set, string gid) =>
            f.Add("IFCRELDEFINESBYPROPERTIES", gid, "$", "$", "$", L(product), set);

        /// <summary>The properties given, then those the element keeps under that set's name (psets.&lt;name&gt;).</summary>
        private IEnumerable<string> CommonWith(Entity e, string name, List<(string Name, string Value)> given)
        {
            var own = (e.Attrs["psets"] as JsonObject)?[name] as JsonObject;
            var names = given.Select(x => x.Name).ToHashSet();
            foreach (var (n, v) in given) yield return Single(n, v);
            foreach (var (n, v) in own ?? [])
                if (!names.Contains(n) && Value(v) is { } value) yield return Single(n, value);
        }

        /// <summary>What Zensaren made the element as: its own class, its type and what the caller adds.</summary>
        private string IntentOf(Entity e, string gid, Kind k, Entity? type, IReadOnlyList<(string Name, string Value)>? extra)
        {
            var list = new List<string> { Single("ZensarenClass", Typed("IFCLABEL", S(e.Class))) };
            if (k.ObjectType is not null) list.Add(Single("ObjectType", Typed("IFCLABEL", S(k.ObjectType))));
            if (type is not null) list.Add(Single("ZensarenType", Typed("IFCLABEL", S(type.Id))));
            foreach (var (n, v) in extra ?? []) list.Add(Single(n, Typed("IFCIDENTIFIER", S(v))));
            return f.Add("IFCPROPERTYSET", gid, "$", S("Pset_Zensaren_Intent"), "$", L(list));
        }

        /// <summary>The element's own numbers, words and yes-or-no values as a property set, or null where it has none.</summary>
        private string? ParamsOf(Entity e, string gid)
        {
            var list = e.Attrs.Where(x => x.Key is not ("psets" or "ifc")).Select(x => Value(x.Value) is { } v ? Single(x.Key, v) : null).OfType<string>().ToList();
            return list.Count == 0 ? null : f.Add("IFCPROPERTYSET", gid, "$", S(ParamsKey), "$", L(list));
        }

        /// <summary>The element's own property sets (psets), but the one already written and those done.</summary>
        private void NamedSets(Entity e, string product, string except, HashSet<string> done)
        {
            foreach (var (name, set) in e.Attrs["psets"] as JsonObject ?? [])
            {
                if (name == except || !done.Add(name) || set is not JsonObject o) continue;
                var list = o.Select(x => Value(x.Value) is { } v ? Single(x.Key, v) : null).OfType<string>().ToList();
                if (list.Count > 0) Define(product, f.Add("IFCPROPERTYSET", Gid(e.Id, name), "$", S(name), "$", L(list)), Gid(e.Id, name + "-rel"));
            }
        }

        private string Single(string name, string value) => f.Add("IFCPROPERTYSINGLEVALUE", S(name), "$", value, "$");

        /// <summary>A JSON value as a typed IFC value: a number as a real, a yes-or-no as a boolean, words as a label.</summary>
        private static string? Value(JsonNode? v) => v is not JsonValue j ? null
            : j.TryGetValue(out bool b) ? Typed("IFCBOOLEAN", b ? ".T." : ".F.")
            : j.TryGetValue(out string? s) ? Typed("IFCLABEL", S(s))
            : Json.Number(j) is { } d ? Typed("IFCREAL", R(d)) : null;

        private string P2(Vec2 p) => f.Add("IFCCARTESIANPOINT", L(R(p.X), R(p.Y)));

        private string Direction(Vec3 d) => f.Add("IFCDIRECTION", L(R(d.X), R(d.Y), R(d.Z)));

        /// <summary>A closed polyline through the points, back to the first.</summary>
        private string ClosedPolyline(IReadOnlyList<Vec2> points) => f.Add("IFCPOLYLINE", L(points.Append(points[0]).Select(P2)));

        /// <summary>A polygon profile with its holes, named where it stands for a section.</summary>
        private string PolygonProfile(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes, string? name = null) =>
            holes.Count == 0 ? f.Add("IFCARBITRARYCLOSEDPROFILEDEF", E("AREA"), S(name), ClosedPolyline(outer))
                : f.Add("IFCARBITRARYPROFILEDEFWITHVOIDS", E("AREA"), S(name), ClosedPolyline(outer),
                    L(holes.Select(h => ClosedPolyline(Enumerable.Reverse(Polygon2.EnsureCcw(h)).ToList()))));

        /// <summary>The openings' shapes as the modules cut them, else as their geometry gives them.</summary>
        private sealed class Voids(ExportSource source) : IVoidShapes
        {
            public Solid? ShapeOf(IModelView m, Entity opening) =>
                source.Catalog.All<IVoidShapes>().Select(v => v.ShapeOf(m, opening)).FirstOrDefault(s => s is not null)
                ?? source.Geometry(opening.Id)?.Parts.FirstOrDefault()?.Solid;
        }

        /// <summary>IFC4's element classes and their predefined types (null: the class has none).</summary>
        public static readonly Dictionary<string, string[]?> Classes = new()
        {
            ["IfcWall"] = ["MOVABLE", "PARAPET", "PARTITIONING", "PLUMBINGWALL", "SHEAR", "SOLIDWALL", "STANDARD", "POLYGONAL", "ELEMENTEDWALL"],
            ["IfcSlab"] = ["FLOOR", "ROOF", "LANDING", "BASESLAB"],
            ["IfcColumn"] = ["COLUMN", "PILASTER"],
            ["IfcBeam"] = ["BEAM", "JOIST", "HOLLOWCORE", "LINTEL", "SPANDREL", "T_BEAM"],
            ["IfcMember"] = ["BRACE", "CHORD", "COLLAR", "MEMBER", "MULLION", "PLATE", "POST", "PURLIN", "RAFTER", "STRINGER", "STRUT", "STUD"],
            ["IfcFooting"] = ["CAISSON_FOUNDATION", "FOOTING_BEAM", "PAD_FOOTING", "PILE_CAP", "STRIP_FOOTING"],
            ["IfcPile"] = ["BORED", "DRIVEN", "JETGROUTING", "COHESION", "FRICTION", "SUPPORT"],
            ["IfcDoor"] = ["DOOR", "GATE", "TRAPDOOR"],
            ["IfcWindow"] = ["WINDOW", "SKYLIGHT", "LIGHTDOME"],
            ["IfcRoof"] = ["FLAT_ROOF", "SHED_ROOF", "GABLE_ROOF", "HIP_ROOF", "HIPPED_GABLE_ROOF", "GAMBREL_ROOF", "MANSARD_ROOF", "BARREL_ROOF", "RAINBOW_ROOF", "BUTTERFLY_ROOF", "PAVILION_ROOF", "DOME_ROOF", "FREEFORM"],
            ["IfcStair"] = ["STRAIGHT_RUN_STAIR", "TWO_STRAIGHT_RUN_STAIR", "QUARTER_WINDING_STAIR", "QUARTER_TURN_STAIR", "HALF_WINDING_STAIR", "HALF_TURN_STAIR", "TWO_QUARTER_WINDING_STAIR", "TWO_QUARTER_TURN_STAIR", "THREE_QUARTER_WINDING_STAIR", "THREE_QUARTER_TURN_STAIR", "SPIRAL_STAIR", "DOUBLE_RETURN_STAIR", "CURVED_RUN_STAIR", "TWO_CURVED_RUN_STAIR"],
            ["IfcStairFlight"] = ["STRAIGHT", "WINDER", "SPIRAL", "CURVED", "FREEFORM"],
            ["IfcRamp"] = ["STRAIGHT_RUN_RAMP", "TWO_STRAIGHT_RUN_RAMP", "QUARTER_TURN_RAMP", "TWO_QUARTER_TURN_RAMP", "HALF_TURN_RAMP", "SPIRAL_RAMP"],
            ["IfcRailing"] = ["HANDRAIL", "GUARDRAIL", "BALUSTRADE"],
            ["IfcCovering"] = ["CEILING", "FLOORING", "CLADDING", "ROOFING", "MOLDING", "SKIRTINGBOARD", "INSULATION", "MEMBRANE", "SLEEVING", "WRAPPING"],
            ["IfcCurtainWall"] = [],
            ["IfcPlate"] = ["CURTAIN_PANEL", "SHEET"],
            ["IfcFurniture"] = ["CHAIR", "TABLE", "DESK", "BED", "FILECABINET", "SHELF", "SOFA"],
            ["IfcGeographicElement"] = ["TERRAIN"],
            ["IfcBuildingElementProxy"] = ["COMPLEX", "ELEMENT", "PARTIAL", "PROVISIONFORVOID", "PROVISIONFORSPACE"],
            ["IfcPipeSegment"] = ["CULVERT", "FLEXIBLESEGMENT", "RIGIDSEGMENT", "GUTTER", "SPOOL"],
            ["IfcDuctSegment"] = ["RIGIDSEGMENT", "FLEXIBLESEGMENT"],
            ["IfcCableCarrierSegment"] = ["CABLELADDERSEGMENT", "CABLETRAYSEGMENT", "CABLETRUNKINGSEGMENT", "CONDUITSEGMENT"],
            ["IfcMechanicalFastener"] = ["ANCHORBOLT", "BOLT", "DOWEL", "NAIL", "NAILPLATE", "RIVET", "SCREW", "SHEARCONNECTOR", "STAPLE", "STUDSHEARCONNECTOR"],
            ["IfcReinforcingBar"] = ["ANCHORING", "EDGE", "LIGATURE", "MAIN", "PUNCHING", "RING", "SHEAR", "STUD"],
        };

        /// <summary>IFC4.3's own, where they differ from IFC4's: the civil classes and the types it adds.</summary>
        public static readonly Dictionary<string, string[]?> Classes43 = new()
        {
            ["IfcWall"] = ["MOVABLE", "PARAPET", "PARTITIONING", "PLUMBINGWALL", "SHEAR", "SOLIDWALL", "STANDARD", "POLYGONAL", "ELEMENTEDWALL", "RETAININGWALL", "WAVEWALL"],
            ["IfcSlab"] = ["FLOOR", "ROOF", "LANDING", "BASESLAB", "APPROACH_SLAB", "PAVING", "WEARING", "SIDEWALK", "TRACKSLAB"],
            ["IfcGeographicElement"] = ["TERRAIN", "SOIL_BORING_POINT", "VEGETATION"],
            ["IfcPavement"] = ["FLEXIBLE", "RIGID"],
            ["IfcEarthworksCut"] = ["BASE_EXCAVATION", "CUT", "DREDGING", "EXCAVATION", "OVEREXCAVATION", "PAVEMENTMILLING", "STEPEXCAVATION", "TOPSOILREMOVAL", "TRENCH"],
            ["IfcEarthworksFill"] = ["BACKFILL", "COUNTERWEIGHT", "EMBANKMENT", "SLOPEFILL", "SUBGRADE", "SUBGRADEBED", "TRANSITIONSECTION"],
            ["IfcCourse"] = ["ARMOUR", "BALLASTBED", "CORE", "FILTER", "PAVEMENT", "PROTECTION"],
            ["IfcKerb"] = null,
            ["IfcFooting"] = ["CAISSON_FOUNDATION", "FOOTING_BEAM", "PAD_FOOTING", "PILE_CAP", "STRIP_FOOTING"],
        };

        /// <summary>IfcElementAssembly's predefined types in IFC4.</summary>
        private static readonly string[] AssemblyTypes4 = ["ACCESSORY_ASSEMBLY", "ARCH", "BEAM_GRID", "BRACED_FRAME", "GIRDER", "REINFORCEMENT_UNIT", "RIGID_FRAME", "SLAB_FIELD", "TRUSS"];
    }
}
