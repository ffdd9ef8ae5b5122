using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Mesh;

namespace Zensaren.Tests;

/// The exchanges through the engine (mesh files, IFC out and in), then the rules they rest on.
public class ExchangeTests
{
    static JsonArray Pts(params double[][] p) => new([.. p.Select(x => (JsonNode)new JsonArray([.. x.Select(v => (JsonNode)v)]))]);

    /// A site with a terrain, a platform (which shapes the terrain, no body of its own) and a retaining wall.
    static async Task Site(Engine.Client c)
    {
        await c.Call("addTerrain", new() { ["points"] = Pts([0, 0, 10], [20, 0, 11], [20, 20, 13], [0, 20, 12], [10, 10, 14]), ["name"] = "Hill" });
        await c.Call("addPlatform", new() { ["points"] = Pts([5, 5], [15, 5], [15, 15], [5, 15]), ["elevation"] = 12, ["name"] = "Pad" });
        await c.Call("addRetainingWall", new() { ["points"] = Pts([2, 5], [18, 5]), ["height"] = 1.5 });
    }

    [Fact]
    public async Task TheModelExportsAsGlbGltfUsdaAndUsdz()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await Site(c);
        Assert.Contains("glb, gltf, usda or usdz", await c.Refused("export.mesh", new() { ["format"] = "obj" }));

        var (glb, file) = await c.Download("export.mesh", new() { ["format"] = "glb" });
        Assert.Equal(file.Length, (int)glb!["payload"]!);
        var (json, bin) = GltfWriter.ReadGlb(file);
        var nodes = json.RootElement.GetProperty("nodes");
        // Project, building, the storey, then one node an element, each with its mesh.
        Assert.Equal(3 + (int)glb["elements"]!, nodes.GetArrayLength());
        Assert.Equal(2, (int)glb["elements"]!);
        Assert.Equal("Hill", nodes[3].GetProperty("name").GetString());
        Assert.True(nodes.EnumerateArray().Skip(3).All(n => n.TryGetProperty("mesh", out _)));
        Assert.Equal(json.RootElement.GetProperty("buffers")[0].GetProperty("byteLength").GetInt32(), bin.Length);

        var (_, gltf) = await c.Download("export.mesh", new() { ["format"] = "gltf" });
        Assert.StartsWith("data:application/octet-stream;base64,", (string)JsonNode.Parse(gltf)!["buffers"]![0]!["uri"]!);

        var (_, usda) = await c.Download("export.mesh", new() { ["format"] = "usda" });
        string text = Encoding.UTF8.GetString(usda);
        Assert.StartsWith("#usda 1.0", text);
        Assert.Equal(3, text.Split("zensaren:globalId").Length - 1);       // the storey's and each element's
        Assert.Contains("def Mesh", text);

        var (_, usdz) = await c.Download("export.mesh", new() { ["format"] = "usdz" });
        using var zip = new ZipArchive(new MemoryStream(usdz));
        Assert.Equal(UsdWriter.LayerName, zip.Entries[0].FullName);
        using var layer = new StreamReader(zip.Entries[0].Open());
        Assert.Equal(text, layer.ReadToEnd());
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
        int jsonLength = BitConverter.ToInt32(glb, 12);
        Assert.Equal(0, jsonLength % 4);
        Assert.Equal((byte)' ', glb[20 + jsonLength - 1]);                  // padded with spaces
        var (json, bin) = GltfWriter.ReadGlb(glb);
        Assert.Equal(0, bin.Length % 4);
        // North is -Z once Y is up.
        Assert.Equal(-1, json.RootElement.GetProperty("accessors")[0].GetProperty("min")[2].GetSingle());
        Assert.Equal("BLEND", json.RootElement.GetProperty("materials")[0].GetProperty("alphaMode").GetString());
        Assert.Throws<InvalidDataException>(() => GltfWriter.ReadGlb(glb[..^4]));
        // A scene with no geometry writes no BIN chunk.
        Assert.Empty(GltfWriter.ReadGlb(GltfWriter.Glb(new MeshScene())).Bin);

        byte[] usdz = UsdWriter.Usdz(scene);
        using var zip = new ZipArchive(new MemoryStream(usdz));
        Assert.Equal([UsdWriter.LayerName, "textures/Glass_0.png"], zip.Entries.Select(x => x.FullName));
        for (int at = 0; BitConverter.ToUInt32(usdz, at) == 0x04034b50;)
        {
            int data = at + 30 + BitConverter.ToUInt16(usdz, at + 26) + BitConverter.ToUInt16(usdz, at + 28);
            Assert.Equal(0, data % 64);
            at = data + BitConverter.ToInt32(usdz, at + 18);
        }
        Assert.Contains("defaultPrim = \"_3_Usa\"", Encoding.UTF8.GetString(UsdWriter.Usda(scene)));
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
        Assert.Contains("Not an IFC file", await c.Refused("import.ifc", new() { ["text"] = "<LandXML/>" }));
        var done = (await c.Call("import.ifc", new() { ["text"] = AlignmentFile }))!;
        Assert.Equal("IFC4X3_ADD2", (string?)done["schema"]);
        var id = (string)done["ids"]![0]!;
        Assert.Equal("1Algn000000000000000000", id);
        var xml = (await c.Call("landXml", new() { ["ids"] = new JsonArray(id) }))!;
        Assert.Equal("Main șosea.xml", (string?)xml["name"]);          // \X2\ decoded
        string text = (string)xml["text"]!;
        // The straight and the arc, in millimetres and degrees read as metres and radians; the closing segment is dropped.
        Assert.Single(text.Split("<Line").Skip(1));
        Assert.Single(text.Split("<Curve").Skip(1));
        Assert.Contains("length=\"150", text);
    }
}
