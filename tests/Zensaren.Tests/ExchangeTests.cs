using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Ifc;
using Zensaren.Mesh;
using Zensaren.Mesh.Fragments;
using static Zensaren.Tests.Engine;

namespace Zensaren.Tests;

/// The exchanges through the engine (mesh files, IFC out and in), then the rules they rest on.
public class ExchangeTests
{

    /// A site with a terrain, a platform (which shapes the terrain, no body of its own), a path (which voids the
    /// terrain and has a body) and a retaining wall.
    static async Task Site(Engine.Client c)
    {
        // The terrain rises from 10 to 14 at its centre, so the pad at 12 lies within its heights.
        await c.Call("addTerrain", new() { ["points"] = Pts([0, 0, 10], [20, 0, 11], [20, 20, 13], [0, 20, 12], [10, 10, 14]), ["name"] = "Hill" });
        await c.Call("addPath", new() { ["points"] = Pts([2, 15], [18, 15]) });
        await c.Call("addPlatform", new() { ["points"] = Pts([5, 5], [15, 5], [15, 15], [5, 15]), ["elevation"] = 12, ["name"] = "Pad" });
        await c.Call("addRetainingWall", new() { ["points"] = Pts([2, 5], [18, 5]), ["height"] = 1.5 });
    }

    [Fact]
    public async Task TheModelExportsAsGlbGltfUsdaAndUsdz()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await Site(c);
        // An unknown format is refused with the list of the formats taken.
        Assert.Contains("glb, gltf, usda, usdz or frag", await c.Refused("export.mesh", new() { ["format"] = "obj" }));
        // The cloud is linked and indexed before the export, and it counts as one node below.
        var cloud = (string)(await c.Call("pointcloud.link", new() { ["path"] = PointCloudTests.RoomFile() }))!["id"]!;
        await PointCloudTests.Indexed(c, cloud);

        var (glb, file) = await c.Download("export.mesh", new() { ["format"] = "glb" });
        // The reported payload is the downloaded size.
        Assert.Equal(file.Length, (int)glb!["payload"]!);
        var (json, bin) = GltfWriter.ReadGlb(file);
        var nodes = json.RootElement.GetProperty("nodes");
        // Project, building, the storey, then one node an element, each with its mesh, and the cloud's.
        Assert.Equal(3 + (int)glb["elements"]! + 1, nodes.GetArrayLength());
        // The cloud is its sample, placed by its centre: a mesh of points, coloured as stored (in linear light).
        var points = json.RootElement.GetProperty("meshes").EnumerateArray().Last().GetProperty("primitives")[0];
        // Mode 0 is glTF's POINTS.
        Assert.Equal(0, points.GetProperty("mode").GetInt32());
        var accessors = json.RootElement.GetProperty("accessors");
        var at = accessors[points.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
        // The cloud's sample is 3000 points.
        Assert.Equal(3000, at.GetProperty("count").GetInt32());
        // Values are rounded to four places to drop float noise. X and z run symmetric about 0,
        // while y runs from 0 up to 3.5.
        Assert.Equal([-5, 0, -6.5f, 5, 3.5f, 6.5f], at.GetProperty("min").EnumerateArray().Concat(at.GetProperty("max").EnumerateArray()).Select(v => MathF.Round(v.GetSingle(), 4)));
        var view = json.RootElement.GetProperty("bufferViews")[accessors[points.GetProperty("attributes").GetProperty("COLOR_0").GetInt32()].GetProperty("bufferView").GetInt32()];
        // MemoryMarshal.Cast reads the floats in host byte order, while glTF stores them
        // little-endian.
        var colours = MemoryMarshal.Cast<byte, float>(bin.AsSpan(view.GetProperty("byteOffset").GetInt32(), view.GetProperty("byteLength").GetInt32())).ToArray();
        // The exact comparison holds only if the writer converts the stored 8-bit colour with this
        // same Linear.
        Assert.Contains(colours.Chunk(3), c => c.SequenceEqual([GltfWriter.Linear(200 / 255f), GltfWriter.Linear(60 / 255f), GltfWriter.Linear(50 / 255f)]));
        // Terrain, path and wall, since the platform has no body of its own.
        Assert.Equal(3, (int)glb["elements"]!);
        // Index 3 is the first element, after the project, the building and the storey.
        Assert.Equal("Hill", nodes[3].GetProperty("name").GetString());
        Assert.True(nodes.EnumerateArray().Skip(3).All(n => n.TryGetProperty("mesh", out _)));
        // The buffer's declared length matches the BIN chunk read back.
        Assert.Equal(json.RootElement.GetProperty("buffers")[0].GetProperty("byteLength").GetInt32(), bin.Length);

        var (_, gltf) = await c.Download("export.mesh", new() { ["format"] = "gltf" });
        // The .gltf holds its buffer inline as a base64 data URI, so it stands as one file.
        Assert.StartsWith("data:application/octet-stream;base64,", (string)JsonNode.Parse(gltf)!["buffers"]![0]!["uri"]!);

        var (_, usda) = await c.Download("export.mesh", new() { ["format"] = "usda" });
        string text = Encoding.UTF8.GetString(usda);
        Assert.StartsWith("#usda 1.0", text);
        Assert.Equal(4, text.Split("zensaren:globalId").Length - 1);       // the storey's and each element's
        Assert.Contains("def Mesh", text);

        var (_, usdz) = await c.Download("export.mesh", new() { ["format"] = "usdz" });
        using var zip = new ZipArchive(new MemoryStream(usdz));
        // USDZ takes its first entry as the root layer.
        Assert.Equal(UsdWriter.LayerName, zip.Entries[0].FullName);
        using var layer = new StreamReader(zip.Entries[0].Open());
        // The usdz layer is the usda export byte for byte.
        Assert.Equal(text, layer.ReadToEnd());

        // The Fragments model read back through its FlatBuffers offsets: an item each for the project, the
        // building, the storey and each element, with the glTF's GlobalIds; a sample and a shell a body.
        var (_, frag) = await c.Download("export.mesh", new() { ["format"] = "frag" });
        var raw = new MemoryStream();
        // The Fragments file is zlib-compressed, so the offsets are read on the inflated bytes.
        new ZLibStream(new MemoryStream(frag), CompressionMode.Decompress).CopyTo(raw);
        byte[] f = raw.ToArray();
        // BitConverter reads in host order, which matches the little-endian FlatBuffers layout on
        // a little-endian host.
        int I(int at) => BitConverter.ToInt32(f, at);
        // A FlatBuffers table starts with a signed offset back to its vtable. The vtable holds two
        // 16-bit sizes, then one 16-bit field offset per slot. An offset of 0 means the field is
        // absent, and Field then returns 0.
        int Field(int table, int slot) { int vt = table - I(table), o = BitConverter.ToUInt16(f, vt + 4 + 2 * slot); return o == 0 ? 0 : table + o; }
        // A reference field holds an unsigned offset counted from the field's own position. An
        // absent field throws rather than being read from offset 0.
        int Ref(int table, int slot) => Field(table, slot) is var at and > 0 ? at + I(at) : throw new InvalidDataException($"slot {slot}");
        // A string is a 32-bit byte count followed by UTF-8, so the text starts 4 bytes in.
        string Text(int at) => Encoding.UTF8.GetString(f, at + 4, I(at));
        // A vector is its 32-bit count followed by 4-byte entries. Each entry is an offset from
        // its own position to a length-prefixed string.
        string[] Strings(int table, int slot) { int v = Ref(table, slot); return [.. Enumerable.Range(0, I(v)).Select(i => Text(v + 4 + 4 * i + I(v + 4 + 4 * i)))]; }
        // The buffer's first four bytes are the offset of the root table, here the model.
        int model = I(0), ids = Ref(model, FragSchema.Model.LocalIds), meshes = Ref(model, FragSchema.Model.Meshes);
        // Six local ids: the project, the building, the storey and the three elements.
        Assert.Equal([1, 2, 3, 4, 5, 6], Enumerable.Range(0, I(ids)).Select(i => I(ids + 4 + 4 * i)));
        Assert.Equal(["IFCPROJECT", "IFCBUILDING", "IFCBUILDINGSTOREY"], Strings(model, FragSchema.Model.Categories)[..3]);
        // Both lists are sorted, so neither file's order matters. The project's and building's
        // nodes are skipped, and nodes without a globalId drop out.
        Assert.Equal(nodes.EnumerateArray().Skip(2).Select(n => n.TryGetProperty("extras", out var x) && x.TryGetProperty("globalId", out var g) ? g.GetString() : null).OfType<string>().Order(), Strings(model, FragSchema.Model.Guids).Order());
        // Only triangle primitives (mode 4) count as bodies, not the cloud's points (mode 0), and
        // each body gives one sample and one shell.
        int bodies = json.RootElement.GetProperty("meshes").EnumerateArray().Sum(m => m.GetProperty("primitives").EnumerateArray().Count(p => p.GetProperty("mode").GetInt32() == 4));
        Assert.Equal(bodies, I(Ref(meshes, FragSchema.Meshes.Samples)));
        Assert.Equal(bodies, I(Ref(meshes, FragSchema.Meshes.Shells)));
    }

    [Fact]
    public async Task A3dViewOrSomeStoreysExportOnlyWhatTheyShow()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await Engine.OpenTwoStoreys(c);
        // Keeps the last column's type id for setColumnBars below.
        var type = "";
        foreach (var storey in new[] { "l0", "l1" })
        {
            await c.Call("addWall", new() { ["points"] = Pts([0, 0], [6, 0]), ["storeyId"] = storey });
            type = (string)(await c.Call("structure.addColumn", new() { ["x"] = 3, ["y"] = 2, ["storeyId"] = storey }))!["typeId"]!;
        }
        // With this view set to l1, only the wall comes out and the column is not exported.
        var view = (string)(await c.Call("view.create", new() { ["kind"] = "3d", ["layers"] = new JsonArray("columns") }))!["id"]!;
        await c.Call("view.setStoreys", new() { ["id"] = view, ["mode"] = "some", ["ids"] = new JsonArray("l1") });
        // Each element's node says its storey and class.
        async Task<string[]> Exported(JsonObject part) => [.. GltfWriter.ReadGlb((await c.Download("export.mesh", part)).File).Json.RootElement.GetProperty("nodes")
            .EnumerateArray().Select(n => n.TryGetProperty("extras", out var x) && x.TryGetProperty("storey", out var s) ? $"{s} {x.GetProperty("ifcClass")}" : null).OfType<string>()];
        Assert.Equal(["First IfcWall"], await Exported(new() { ["viewId"] = view }));
        // A storey list alone takes both classes of that storey, the wall before the column.
        Assert.Equal(["Ground IfcWall", "Ground IfcColumn"], await Exported(new() { ["storeyIds"] = new JsonArray("l0") }));
        Assert.Contains("no 3D view", await c.Refused("export.mesh", new() { ["viewId"] = "plan:l0" }));
        // One unknown id refuses the whole list, even beside a known one.
        Assert.Contains("no such IfcBuildingStorey", await c.Refused("export.mesh", new() { ["storeyIds"] = new JsonArray("l0", "nowhere") }));
        // The bars' bodies in a 3D view are its storeys' too: of the two cages (8 starter bars below, 8 hooked above), the first storey's.
        await c.Call("setColumnBars", new() { ["id"] = type, ["perFace"] = 3 });
        // This is the default 3d view, not the one made above.
        await c.Call("view.setStoreys", new() { ["id"] = "3d", ["mode"] = "some", ["ids"] = new JsonArray("l1") });
        // Eight bars at 32 triangles each, and the other storey's cage adds none.
        Assert.Equal(8 * 32, (int)(await c.Call("bodies", new() { ["view"] = "3d" }))!["triangles"]!);
    }

    [Fact]
    public void GlbChunksAlignAndUsdzEntriesStartOn64Bytes()
    {
        var scene = new MeshScene { Project = "3 Ușă" };
        scene.Materials.Add(new MeshMaterial("Glass", 0.5f, 0.5f, 0.5f, 0.4f) { Texture = new MeshTexture("t", "image/png", [1, 2, 3]) });
        var group = new MeshGroup("Ground", "g", "IfcBuildingStorey", 0);
        var e = new MeshElement("Pane", "p", "IfcPlate");
        e.Parts.Add(new MeshPart([0, 0, 0, 1, 0, 0, 0, 1, 0], [0, 0, 1, 0, 0, 1, 0, 0, 1], [0, 1, 2], 0, [0, 0, 1, 0, 0, 1]));
        group.Elements.Add(e);
        scene.Groups.Add(group);
        byte[] glb = GltfWriter.Glb(scene);
        // A GLB has a 12-byte header. The JSON chunk's length is at 12, its type at 16 and its
        // data from 20.
        int jsonLength = BitConverter.ToInt32(glb, 12);
        Assert.Equal(0, jsonLength % 4);
        Assert.Equal((byte)' ', glb[20 + jsonLength - 1]);                  // padded with spaces
        var (json, bin) = GltfWriter.ReadGlb(glb);
        Assert.Equal(0, bin.Length % 4);
        // North is -Z once Y is up.
        Assert.Equal(-1, json.RootElement.GetProperty("accessors")[0].GetProperty("min")[2].GetSingle());
        // An alpha of 0.4 makes the material blend rather than stay opaque.
        Assert.Equal("BLEND", json.RootElement.GetProperty("materials")[0].GetProperty("alphaMode").GetString());
        // Cutting four bytes leaves the lengths in the header longer than the file.
        Assert.Throws<InvalidDataException>(() => GltfWriter.ReadGlb(glb[..^4]));
        // A scene with no geometry writes no BIN chunk.
        Assert.Empty(GltfWriter.ReadGlb(GltfWriter.Glb(new MeshScene())).Bin);

        byte[] usdz = UsdWriter.Usdz(scene);
        using var zip = new ZipArchive(new MemoryStream(usdz));
        // The layer comes first, then the material's texture, named by its material and index.
        Assert.Equal([UsdWriter.LayerName, "textures/Glass_0.png"], zip.Entries.Select(x => x.FullName));
        // 0x04034b50 marks a ZIP local file header. The walk stops at the first other signature,
        // where the central directory begins.
        for (int at = 0; BitConverter.ToUInt32(usdz, at) == 0x04034b50;)
        {
            // The fixed header is 30 bytes, followed by the name and the extra field, whose
            // lengths sit at 26 and 28.
            int data = at + 30 + BitConverter.ToUInt16(usdz, at + 26) + BitConverter.ToUInt16(usdz, at + 28);
            // USDZ wants each entry's data to start on a 64-byte boundary.
            Assert.Equal(0, data % 64);
            // Steps over the data, by the compressed size at 18, to the next header.
            at = data + BitConverter.ToInt32(usdz, at + 18);
        }
        // A prim name cannot start with a digit, so it gets a leading underscore. The space turns
        // into an underscore too, and the letters beyond ASCII into plain ones.
        Assert.Contains("defaultPrim = \"_3_Usa\"", Encoding.UTF8.GetString(UsdWriter.Usda(scene)));
        // An assembly whose edges are its parts' alone still writes the edge material they bind to.
        group.Elements.Add(new MeshElement("Stair", "s", "IfcStair") { Children = [new("Flight", "f", "IfcStairFlight") { Edges = [0, 0, 0, 1, 0, 0] }] });
        Assert.Contains("def Material \"Edges\"", Encoding.UTF8.GetString(UsdWriter.Usda(scene)));
    }

    /// An IFC4.3 file in millimetres and degrees with one alignment: a straight, an arc and the zero-length
    /// segment that closes the layout, and a vertical layout of one gradient.
    internal const string AlignmentFile = """
        ISO-10303-21;
        HEADER;FILE_DESCRIPTION((''),'2;1');FILE_NAME('a.ifc','',(''),(''),'','','');FILE_SCHEMA(('IFC4X3_ADD2'));ENDSEC;
        DATA;
        #1=IFCPROJECT('0Proj000000000000000000',$,'Road',$,$,$,$,$,#2);
        #2=IFCUNITASSIGNMENT((#3,#4));
        #3=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
        #4=IFCCONVERSIONBASEDUNIT(#5,.PLANEANGLEUNIT.,'DEGREE',#6);
        #5=IFCDIMENSIONALEXPONENTS(0,0,0,0,0,0,0);
        #6=IFCMEASUREWITHUNIT(IFCPLANEANGLEMEASURE(0.0174532925199433),#7);
        #7=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);
        #10=IFCALIGNMENT('1Algn000000000000000000',$,'Main \X2\0219\X0\osea',$,$,$,$,$);
        #11=IFCALIGNMENTHORIZONTAL('2Hor0000000000000000000',$,$,$,$,$,$);
        #12=IFCRELNESTS('3Nest000000000000000000',$,$,$,#10,(#11,#30));
        #13=IFCRELNESTS('4Nest000000000000000000',$,$,$,#11,(#14,#16,#18));
        #14=IFCALIGNMENTSEGMENT('5Seg0000000000000000000',$,$,$,$,$,$,#15);
        #15=IFCALIGNMENTHORIZONTALSEGMENT($,$,#20,90.,0.,0.,100000.,$,.LINE.);
        #16=IFCALIGNMENTSEGMENT('6Seg0000000000000000000',$,$,$,$,$,$,#17);
        #17=IFCALIGNMENTHORIZONTALSEGMENT($,$,#21,90.,200000.,200000.,50000.,$,.CIRCULARARC.);
        #18=IFCALIGNMENTSEGMENT('7Seg0000000000000000000',$,$,$,$,$,$,#19);
        #19=IFCALIGNMENTHORIZONTALSEGMENT($,$,#22,104.3,0.,0.,0.,$,.LINE.);
        #20=IFCCARTESIANPOINT((0.,0.));
        #21=IFCCARTESIANPOINT((0.,100000.));
        #22=IFCCARTESIANPOINT((-6.2,149.8));
        #30=IFCALIGNMENTVERTICAL('8Ver0000000000000000000',$,$,$,$,$,$);
        #31=IFCRELNESTS('9Nest000000000000000000',$,$,$,#30,(#32));
        #32=IFCALIGNMENTSEGMENT('ASeg0000000000000000000',$,$,$,$,$,$,#33);
        #33=IFCALIGNMENTVERTICALSEGMENT($,$,0.,150000.,12000.,0.02,0.02,$,.CONSTANTGRADIENT.);
        ENDSEC;
        END-ISO-10303-21;
        """;

    [Fact]
    public async Task AnImportedIfcAlignmentKeepsItsSegmentsAndGoesOutAsLandXml()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // A text without the STEP header is refused.
        Assert.Contains("Not an IFC file", await c.Refused("import.ifc", new() { ["text"] = "<LandXML/>" }));
        var done = (await c.Call("import.ifc", new() { ["text"] = AlignmentFile }))!;
        Assert.Equal("IFC4X3_ADD2", (string?)done["schema"]);
        var id = (string)done["ids"]![0]!;
        // The alignment keeps its IFC GlobalId as its id.
        Assert.Equal("1Algn000000000000000000", id);
        var xml = (await c.Call("landXml", new() { ["ids"] = new JsonArray(id) }))!;
        Assert.Equal("Main șosea.xml", (string?)xml["name"]);          // \X2\ decoded
        string text = (string)xml["text"]!;
        // The straight and the arc, in millimetres and degrees read as metres and radians; the closing segment is dropped.
        Assert.Single(text.Split("<Line").Skip(1));
        Assert.Single(text.Split("<Curve").Skip(1));
        // 100000 mm of straight and 50000 mm of arc make 150 m.
        Assert.Contains("length=\"150", text);
        // Two grades around a parabolic arc give one curve; a vertical circular arc goes out as a CircCurve.
        foreach (var (kind, curve) in new[] { ("PARABOLICARC", "<ParaCurve length=\"60\">80 11.6<"), ("CIRCULARARC", "<CircCurve length=\"60\" radius=\"2000\">80 11.6<") })
        {
            // Three vertical segments in millimetres: a 2% grade from 10 m over 50 m, then a 60 m
            // curve from 2% to −1% with radius −2000000 mm, that is 2000 m, then a −1% grade to
            // 150 m. The heights join: 10 + 0.02 × 50 = 11, and 11 + (0.02 − 0.01) / 2 × 60 =
            // 11.3.
            var file = AlignmentFile.Replace("(#32)", "(#32,#34,#36)").Replace("0.,150000.,12000.,0.02,0.02,$,.CONSTANTGRADIENT.);", $"""
                0.,50000.,10000.,0.02,0.02,$,.CONSTANTGRADIENT.);
                #34=IFCALIGNMENTSEGMENT('BSeg0000000000000000000',$,$,$,$,$,$,#35);
                #35=IFCALIGNMENTVERTICALSEGMENT($,$,50000.,60000.,11000.,0.02,-0.01,-2000000.,.{kind}.);
                #36=IFCALIGNMENTSEGMENT('CSeg0000000000000000000',$,$,$,$,$,$,#37);
                #37=IFCALIGNMENTVERTICALSEGMENT($,$,110000.,40000.,11300.,-0.01,-0.01,$,.CONSTANTGRADIENT.);
                """);
            // DeepClone is needed because a JsonNode that already has a parent cannot be put into
            // the next request.
            var ids = (await c.Call("import.ifc", new() { ["text"] = file }))!["ids"]!.DeepClone();
            string profile = (string)(await c.Call("landXml", new() { ["ids"] = ids }))!["text"]!;
            Assert.Single(profile.Split("Curve length=").Skip(1));
            // The two grades meet at the curve's middle, station 80 at 11 + 0.02 × 30 = 11.6,
            // which is the point the curve is written at.
            Assert.Contains(curve, profile);
        }
    }

    [Fact]
    public async Task TheModelExportsAsIfcWithItsStoreysQuantitiesAndStyleSheet()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await Site(c);
        // A 0.3 × 0.4 m section is 0.12 m², so the 0.36 m³ checked below means a 3 m column.
        await c.Call("structure.addColumn", new() { ["x"] = 5, ["y"] = 3, ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.3, ["depth"] = 0.4 } });
        await c.Call("structure.addBeam", new() { ["x1"] = 1, ["y1"] = 3, ["x2"] = 9, ["y2"] = 3 });
        Assert.Contains("IFC4 or IFC4X3", await c.Refused("export.ifc", new() { ["schema"] = "IFC2X3" }));
        foreach (var schema in new[] { "IFC4", "IFC4X3" })
        {
            var done = (await c.Call("export.ifc", new() { ["schema"] = schema }))!;
            var f = StepFile.Parse((string)done["text"]!);
            // StartsWith also accepts a longer written name such as IFC4X3_ADD2.
            Assert.StartsWith(schema, f.Schema);
            // Every #ref names an entity of the file, and the products carry their nine attributes.
            static IEnumerable<StepRef> Refs(IEnumerable<object?> a) => a.SelectMany<object?, StepRef>(v => v switch { StepRef r => [r], List<object> l => Refs(l), _ => [] });
            Assert.All(f.Entities.SelectMany(x => Refs(x.Args)), r => Assert.NotNull(f.Get(r)));
            Assert.All(f.Entities.Where(x => x.Type is "IFCWALL" or "IFCCOLUMN" or "IFCBEAM" or "IFCSLAB" or "IFCPAVEMENT"), x => Assert.Equal(9, x.Args.Count));
            var column = f.OfType("IFCCOLUMN").Single();
            Assert.Single(f.OfType("IFCBEAM"));
            Assert.Equal(5, (int)done["elements"]!);                       // terrain, path, wall, column, beam
            // IFC4 has no IfcPavement, so in that schema the same element goes out as a slab.
            Assert.Single(f.OfType(schema == "IFC4" ? "IFCSLAB" : "IFCPAVEMENT"));
            // The path's void in the terrain writes no opening element.
            Assert.Empty(f.OfType("IFCOPENINGELEMENT"));
            var storey = f.OfType("IFCBUILDINGSTOREY").Single();
            // RelatingStructure is attribute 5 and RelatedElements is attribute 4.
            var contained = f.OfType("IFCRELCONTAINEDINSPATIALSTRUCTURE").Single(r => f.Get(r[5]) == storey);
            Assert.Contains(new StepRef(column.Id), ((List<object>)contained[4]!).Cast<StepRef>());
            // The column is swept from its section, and measured.
            Assert.Single(f.OfType("IFCRECTANGLEPROFILEDEF"), p => (double)p[3]! == 0.3 && (double)p[4]! == 0.4);
            // Follows RelatedObjects (4) to the definition (5), then an IfcElementQuantity's
            // quantities (5), to each volume's value (3).
            var volumes = f.OfType("IFCRELDEFINESBYPROPERTIES").Where(r => ((List<object>)r[4]!).Contains(new StepRef(column.Id)))
                .Select(r => f.Get(r[5])!).Where(q => q.Type == "IFCELEMENTQUANTITY").SelectMany(q => ((List<object>)q[5]!).Select(f.Get))
                .Where(q => q!.Type == "IFCQUANTITYVOLUME").Select(q => (double)q![3]!);
            Assert.Contains(volumes, v => Math.Abs(v - 0.36) < 1e-9);
            // The style sheet and its patterns go beside the file, and its property set names them.
            Assert.Contains(".cut", (string)done["styles"]!["text"]!);
            // A hatched cut with no fill of its own lies on white.
            Assert.Contains(".surface.layer-material-Reinforcedconcrete { fill: url(#zensaren-concrete-white); }", (string)done["styles"]!["text"]!);
            Assert.StartsWith("<svg", (string)done["patterns"]!["text"]!);
            // A property set's name is attribute 2 and its properties attribute 4. A single
            // value's name is attribute 0 and its value attribute 2.
            var sheet = f.OfType("IFCPROPERTYSET").Single(p => (string?)p[2] == BonsaiStyles.SetName);
            Assert.Contains(((List<object>)sheet[4]!).Select(f.Get), v => (string?)v![0] == BonsaiStyles.StylesheetKey && (string?)v[2] == (string?)done["styles"]!["name"]);
        }
    }

    [Fact]
    public async Task DoorsAndWindowsExportInTheirWallsOpeningsWithTheirTypes()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        // A closed outline of four corners gives four walls. The first runs from (0,0) to (6,0),
        // the second from (6,0) to (6,4).
        var walls = (await c.Call("addWall", new() { ["points"] = Pts([0, 0], [6, 0], [6, 4], [0, 4]), ["closed"] = true }))!["ids"]!.AsArray();
        await c.Call("addDoor", new() { ["wallId"] = (string?)walls[0], ["along"] = 2, ["width"] = 0.9, ["height"] = 2.1 });
        await c.Call("addWindow", new() { ["wallId"] = (string?)walls[1], ["along"] = 2 });
        await c.Call("addRoom", new() { ["x"] = 3, ["y"] = 2, ["height"] = 2.5 });
        var f = StepFile.Parse((string)(await c.Call("export.ifc"))!["text"]!);
        // The door stands in its opening at its size (height, then width), of its type, which says how it opens.
        var door = f.OfType("IFCDOOR").Single();
        Assert.Equal([2.1, 0.9, new StepEnum("DOOR"), new StepEnum("SINGLE_SWING_LEFT")], door.Args.Skip(8).Take(4));
        // The opening is attribute 4 and the filling element attribute 5. The pairs are sorted so
        // the write order does not matter.
        var fills = f.OfType("IFCRELFILLSELEMENT").Select(r => (f.Get(r[4])!.Type, f.Get(r[5])!.Type)).Order().ToList();
        Assert.Equal([("IFCOPENINGELEMENT", "IFCDOOR"), ("IFCOPENINGELEMENT", "IFCWINDOW")], fills);
        Assert.All(f.OfType("IFCRELVOIDSELEMENT"), r => Assert.Equal("IFCWALL", f.Get(r[4])!.Type));
        var typed = f.OfType("IFCRELDEFINESBYTYPE").Single(r => f.Get(r[5])!.Type == "IFCDOORTYPE");
        Assert.Equal([new StepRef(door.Id)], ((List<object>)typed[4]!).Cast<StepRef>());
        // Attribute 10 of IfcWindowType is its PartitioningType.
        Assert.Equal(new StepEnum("SINGLE_PANEL"), f.OfType("IFCWINDOWTYPE").Single()[10]);
        // The room's outline, as its walls close it, makes the space, up to the room's own clear height.
        var rep = f.Get(((List<object>)f.Get(f.OfType("IFCSPACE").Single()[6])![2]!)[0])!;
        Assert.Equal(2.5, f.Get(((List<object>)rep[3]!)[0])![3]);
    }

    [Fact]
    public void StepTextEscapesWhatItCannotHoldAndReadsItBack()
    {
        // Quotes, backslashes, letters beyond ASCII and beyond the basic plane.
        const string name = "Ușă 'A' \\ 😀";
        string s = Step.S(name);
        // Quotes and backslashes are doubled. A letter in the basic plane becomes \X2\ with four
        // hex digits, and one beyond it \X4\ with eight, each in a run of its own closed by \X0\.
        Assert.Equal("'U\\X2\\0219\\X0\\\\X2\\0103\\X0\\ ''A'' \\\\ \\X4\\0001F600\\X0\\'", s);
        // Covers an exponent, an enum, $, *, a reference, a nested list and a typed value. \X\
        // gives a byte in hex and \S\ the letter 128 above it, so \S\a is U+00E1.
        var f = StepFile.Parse($"ISO-10303-21;HEADER;FILE_SCHEMA(('IFC4'));ENDSEC;DATA;\n#1=IFCLABEL({s});\n#2=IFCX(1.,-2.5E-3,.T.,$,*,#1,(1,(2)),IFCLABEL('\\X\\E9t\\S\\a'));ENDSEC;");
        Assert.Equal(name, f.Get(1)![0]);
        var x = f.Get(new StepRef(2))!;
        // Both $ and * read as null.
        Assert.Equal([1.0, -0.0025, new StepEnum("T"), null, null, new StepRef(1)], x.Args.Take(6));
        Assert.Equal("\u00e9t\u00e1", x[7]);
        // Reals always carry their point.
        Assert.Equal(["1.", "0.", "-2.5", "0.1"], new[] { 1, -1e-12, -2.5, 0.1 }.Select(Step.R));
        Assert.Throws<InvalidDataException>(() => StepFile.Parse("ISO-10303-21;DATA;#1=IFCLABEL('open);ENDSEC;"));
        // A text without the ISO-10303-21 header is refused.
        Assert.Throws<InvalidDataException>(() => StepFile.Parse("<ifc/>"));
    }

    [Fact]
    public async Task AnExportedFrameComesBackAsColumnsAndBeamsOfTheirTypes()
    {
        string text;
        await using (var engine = await Engine.Start())
        {
            await using var c = await engine.Connect();
            await c.Call("structure.addColumn", new() { ["x"] = 0, ["y"] = 0, ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.3, ["depth"] = 0.4 } });
            await c.Call("structure.addColumn", new() { ["x"] = 6, ["y"] = 5, ["rotation"] = 30, ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.3, ["depth"] = 0.4 } });
            await c.Call("structure.addColumn", new() { ["x"] = 6, ["y"] = 0, ["section"] = new JsonObject { ["kind"] = "circle", ["diameter"] = 0.4 } });
            await c.Call("structure.addBeam", new() { ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0 });
            await c.Call("structure.addPadFooting", new() { ["x"] = 0, ["y"] = 0 });
            await c.Call("structure.addColumn", new() { ["x"] = 0, ["y"] = 5, ["section"] = new JsonObject { ["kind"] = "I", ["width"] = 0.2, ["depth"] = 0.4, ["web"] = 0.01, ["flange"] = 0.015 } });
            text = (string)(await c.Call("export.ifc"))!["text"]!;
            // An I column is swept from its I profile (its fine body), not written as its outline's box.
            var i = StepFile.Parse(text).OfType("IFCISHAPEPROFILEDEF").Single();
            // SweptArea is the solid's attribute 0.
            Assert.Single(StepFile.Parse(text).OfType("IFCEXTRUDEDAREASOLID"), x => x[0] is StepRef r && r.Id == i.Id);
        }
        // A second engine, so the import meets a project of its own rather than the one exported.
        await using (var engine = await Engine.Start())
        {
            await using var c = await engine.Connect();
            // A column of this project's own takes the id that the first one's GlobalId was made from.
            await c.Call("structure.addColumn", new() { ["x"] = 20, ["y"] = 0 });
            // Diffs from before the import are dropped, so the nodes below come from the import.
            c.Diffs.Clear();
            var done = (await c.Call("import.ifc", new() { ["text"] = text }))!;
            var made = done["ids"]!.AsArray().Select(x => (string)x!).ToList();
            var nodes = c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).Select(n => n!.AsObject()).ToList();
            // A node may come in several diffs, and the last one holds its state after the import.
            JsonObject Node(string id) => nodes.Last(n => (string?)n["id"] == id);
            // The footing's body is a faceted box, read as the prism it is.
            Assert.Equal(["IfcColumn", "IfcColumn", "IfcColumn", "IfcBeam", "IfcFooting"], made.Select(id => (string)Node(id)["class"]!));
            // The columns keep their places and turns, and share a type by section.
            Assert.Equal(30, (double)Node(made[1])["attrs"]!["rotation"]!, 6);
            // Counted distinct by id, since a type may appear in more than one diff.
            Assert.Equal(2, nodes.Where(n => (string?)n["class"] == "IfcColumnType").Select(n => (string?)n["id"]).Distinct().Count());
            // Exported again, no GlobalId stands twice.
            var again = StepFile.Parse((string)(await c.Call("export.ifc"))!["text"]!);
            // GlobalId is attribute 0 of every rooted entity.
            var gids = again.Entities.Where(x => x.Type.StartsWith("IFCREL") || x.Type is "IFCCOLUMN" or "IFCBEAM" or "IFCCOLUMNTYPE" or "IFCBEAMTYPE").Select(x => (string)x[0]!).ToList();
            Assert.Equal(gids.Count, gids.Distinct().Count());
        }
    }
}
