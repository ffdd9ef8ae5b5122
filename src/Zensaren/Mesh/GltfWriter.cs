/*
 * Packs a mesh scene into one glTF 2.0 asset, either a GLB or a single .gltf with base64 data
 * URLs. Write first streams every part's geometry, the edges, the point clouds and the images into
 * a shared Buffers object, which returns accessor and bufferView indices. It then emits the JSON:
 * nodes as deferred writers in a fixed index order, meshes that point at those indices, images,
 * materials, and the collected accessors and views. For a GLB, the JSON and the 4-byte-padded bin
 * are finally framed as two chunks behind a 12-byte header, and ReadGlb checks and splits that
 * framing.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Zensaren.Platform;

namespace Zensaren.Mesh;

/// Writes the mesh model as one GLB: a JSON chunk (asset, scene, nodes, meshes, materials)
/// and a binary chunk (positions, normals, indices). Element- and group-nodes follow the
/// IFC spatial tree; materials are metallic-roughness PBR, the model's colours in linear
/// light. The model is written Y-up; the node extras hold each element's GUID, class, type
/// and storey, and the building node its class. A .gltf variant too -- same JSON with the
/// bin as one data URL.
public static class GltfWriter
{
    /// <summary>
    /// The glTF bufferView target codes for vertex attributes and for indices.
    /// </summary>
    const int ArrayBuffer = 34962, ElementArrayBuffer = 34963;
    /// <summary>
    /// The glTF accessor component types: 32-bit float and 32-bit unsigned int.
    /// </summary>
    const int Float = 5126, UnsignedInt = 5125;
    /// <summary>
    /// The glTF primitive modes used here; point clouds write mode 0 (POINTS) inline.
    /// </summary>
    const int Triangles = 4, Lines = 1;

    /// The most geometry the exporter writes into one file; a bigger model has to be
    /// exported partwise (a 3D view, some storeys).
    public const long MaxGlbBytes = 1500000000, MaxGltfBytes = 750000000;

    /// A packed GLB.
    public static byte[] Glb(MeshScene scene) => Write(scene, binary: true, MaxGlbBytes);

    /// The same model as a .gltf: one JSON file, the bin as one data URL.
    public static byte[] Gltf(MeshScene scene) => Write(scene, binary: false, MaxGltfBytes);
    /// A colour component, converted from sRGB to linear light.
    public static float Linear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / (1f + 0.055f), 2.4f);

    /// One file, the GLB's JSON chunk and bin if binary, base64 in data URLs otherwise.
    internal static byte[] Write(MeshScene scene, bool binary, long limit)
    {
        // The single sink for all binary data, so every accessor and bufferView index below is a
        // position in its lists, and the size limit is checked on each append.
        var buffers = new Buffers(limit, binary);
        // Each mesh keeps accessor indices per part (position, normal, index, material, optional
        // UV) plus an optional accessor for its edge lines.
        var meshes = new List<(string Name, List<(int P, int N, int I, int M, int? T)> Prims, int? Edges)>();
        var meshOf = new Dictionary<MeshElement, int>();
        // The edge material takes the index one past the scene's own materials, and it is written
        // only when some mesh has edges.
        int edgeMaterial = scene.Materials.Count;
        foreach (var g in scene.Groups)
            foreach (var e in g.Elements.SelectMany(x => x.Flatten()))
                if (e.Parts.Count > 0 || e.Edges.Length >= 6)
                {
                    // The lambda runs at ToList, so each part appends its accessors in the order
                    // position, normal, indices, UV.
                    var prims = e.Parts.Select(p =>
                    {
                        var pos = buffers.Vec3(p.Positions, bounds: true);
                        int nrm = buffers.Vec3(p.Normals, false);
                        int ind = buffers.Indices(p.Indices);
                        int mat = p.Material;
                        int? tex = p.Uvs is { } uv ? buffers.Vec2Flip(uv) : null;
                        return (pos, nrm, ind, mat, tex);
                    }).ToList();
                    // Edge points are written as positions only and drawn without indices, with
                    // each consecutive pair forming one segment.
                    int? edges = e.Edges.Length >= 6 ? buffers.Vec3(e.Edges, true) : null;
                    meshes.Add((e.Name, prims, edges));
                    // Maps the element object to its mesh index, so the node writer below gives a
                    // mesh only to elements that got one here.
                    meshOf[e] = meshes.Count - 1;
                }
        // Decides whether the extra "Edges" material must be written.
        bool anyEdges = meshes.Any(x => x.Edges != null);
        // Point clouds: one mesh each -- positions plus a per-vertex colour, as floats in linear light.
        var cloudMeshes = scene.Clouds.Where(c => c.Positions.Length >= 3)
            .Select(c =>
            {
                var colors = new float[c.Colors.Length];
                // Byte colours go to 0..1 and then to linear light, so 128 gives 0.502, which
                // becomes about 0.216.
                for (int i = 0; i < colors.Length; i++) colors[i] = Linear(c.Colors[i] / 255f);
                // Colours are not axis-swapped (turn: false), while their cloud's positions are.
                return (c.Name, Pos: buffers.Vec3(c.Positions, bounds: true), Col: buffers.Vec3(colors, false, turn: false));
            }).ToList();
        // Textures the model's materials reference.
        var images = new List<MeshTexture>();
        // Image indices also serve as texture indices, because the textures array maps texture i
        // to image i.
        var texOf = new Dictionary<int, int>();                            // material -> image index
        var normalOf = new Dictionary<int, int>();                         // material -> normal-map image index
        var imageViews = new List<int>();                                  // bufferView per image, -1 as a data URL
        // In a GLB the image bytes become their own bufferView in the bin; in a .gltf the slot
        // holds -1 and the bytes go into a data URL instead.
        int ImageOf(MeshTexture t) { images.Add(t); imageViews.Add(binary ? buffers.Raw(t.Bytes) : -1); return images.Count - 1; }
        for (int m = 0; m < scene.Materials.Count; m++)
        {
            // One material can add two images: a base-colour texture and a normal map.
            if (scene.Materials[m].Texture is { } tex) texOf[m] = ImageOf(tex);
            if (scene.Materials[m].NormalMap is { } nm) normalOf[m] = ImageOf(nm);
        }
        using var json = new MemoryStream();
        using (var w = new Utf8JsonWriter(json))
        {
            w.WriteStartObject();
            w.WriteStartObject("asset"); w.WriteString("version", "2.0"); w.WriteString("generator", "Zensaren"); w.WriteEndObject();
            // Computed from the same conditions Material uses per material, so every extension
            // that a material writes is also listed here.
            var used = Extensions(scene);
            if (used.Count > 0)
            {
                w.WriteStartArray("extensionsUsed");
                foreach (var name in used) w.WriteStringValue(name);
                w.WriteEndArray();
            }
            // One scene whose only root is node 0, the project node.
            w.WriteNumber("scene", 0);
            w.WriteStartArray("scenes"); w.WriteStartObject(); w.WriteString("name", scene.Project);
            w.WriteStartArray("nodes"); w.WriteNumberValue(0); w.WriteEndArray(); w.WriteEndObject(); w.WriteEndArray();
            // Nodes are collected as deferred writers so that indices can be handed out before the
            // JSON for a node is known.
            var nodes = new List<Action<Utf8JsonWriter>?>();
            // Slots 0 and 1 are reserved for the project and building nodes, whose children are
            // known only later.
            nodes.Add(null); nodes.Add(null);
            int WriteElementNode(MeshElement e, MeshGroup g)
            {
                // The id is reserved before the children recurse, so nodes are numbered
                // depth-first and a parent's index is always lower than its children's.
                int id = nodes.Count; nodes.Add(null);
                var children = (e.Children ?? new List<MeshElement>()).Select(c => WriteElementNode(c, g)).ToList();
                nodes[id] = w => {
                    w.WriteStartObject();
                    w.WriteString("name", e.Name);
                    if (meshOf.TryGetValue(e, out int m)) w.WriteNumber("mesh", m);
                    if (children.Count > 0) { w.WriteStartArray("children"); foreach (var c in children) w.WriteNumberValue(c); w.WriteEndArray(); }
                    w.WriteStartObject("extras");
                    w.WriteString("globalId", e.GlobalId);
                    w.WriteString("ifcClass", e.IfcClass);
                    if (e.Type != null) w.WriteString("type", e.Type);
                    // The storey is the enclosing group's name, passed down unchanged to nested
                    // children.
                    w.WriteString("storey", g.Name);
                    w.WriteEndObject();
                    w.WriteEndObject(); };
                return id;
            }
            var groupNodes = new List<int>();
            foreach (var g in scene.Groups)
            {
                // A group's id is reserved before its elements, so a group precedes its element
                // nodes.
                int id = nodes.Count; nodes.Add(null); groupNodes.Add(id);
                var elements = g.Elements.Select(e => WriteElementNode(e, g)).ToList();
                nodes[id] = w => {
                    w.WriteStartObject(); w.WriteString("name", g.Name);
                    w.WriteStartArray("children"); foreach (var e in elements) w.WriteNumberValue(e); w.WriteEndArray();
                    w.WriteStartObject("extras"); w.WriteString("globalId", g.GlobalId); w.WriteString("ifcClass", g.IfcClass);
                    w.WriteNumber("elevation", g.Elevation); w.WriteEndObject(); w.WriteEndObject(); };
            }
            var cloudNodes = new List<int>();
            // Built now but run only at the nodes array write, by which time the loop below has
            // filled cloudNodes.
            nodes[0] = w => {                                      // the project node
                w.WriteStartObject();
                w.WriteString("name", scene.Project);
                // The root offset is turned Y-up and written as a translation only when it is
                // non-zero.
                var off = MeshMath.ToYUp(scene.RootOffset.East, scene.RootOffset.North, scene.RootOffset.Orthometric);
                if (off.X != 0 || off.Y != 0 || off.Z != 0)
                {
                    w.WriteStartArray("translation");
                    w.WriteNumberValue(off.X); w.WriteNumberValue(off.Y); w.WriteNumberValue(off.Z);
                    w.WriteEndArray();
                }
                w.WriteStartArray("children");
                w.WriteNumberValue(1);
                foreach (var c in cloudNodes) w.WriteNumberValue(c);
                w.WriteEndArray();
                w.WriteEndObject(); };
            nodes[1] = w => {                                      // the building node -- carries the class
                w.WriteStartObject(); w.WriteString("name", scene.Building);
                w.WriteStartArray("children"); foreach (var g in groupNodes) w.WriteNumberValue(g); w.WriteEndArray();
                w.WriteStartObject("extras"); w.WriteString("ifcClass", "IfcBuilding"); w.WriteEndObject();
                w.WriteEndObject(); };
            for (int i = 0; i < cloudMeshes.Count; i++)
            {
                var name = cloudMeshes[i].Name;
                // Cloud meshes are written after all element meshes, so cloud i has mesh index
                // meshes.Count + i.
                int mIdx = meshes.Count + i;
                cloudNodes.Add(nodes.Count);
                nodes.Add(w => {
                    w.WriteStartObject();
                    w.WriteString("name", name);
                    w.WriteNumber("mesh", mIdx);
                    w.WriteStartObject("extras"); w.WriteString("kind", "pointCloud"); w.WriteEndObject();
                    w.WriteEndObject(); });
            }
            // Every reserved slot has been filled by now, so no entry is null.
            w.WriteStartArray("nodes"); foreach (var n in nodes) n!(w); w.WriteEndArray();
            w.WriteStartArray("meshes");
            foreach (var (name, prims, edges) in meshes)
            {
                w.WriteStartObject(); w.WriteString("name", name); w.WriteStartArray("primitives");
                foreach (var (pos, nrm, ind, mat, tex) in prims)
                {
                    w.WriteStartObject(); w.WriteStartObject("attributes");
                    w.WriteNumber("POSITION", pos); w.WriteNumber("NORMAL", nrm);
                    if (tex is { } uv) w.WriteNumber("TEXCOORD_0", uv);
                    w.WriteEndObject();
                    // A part's material index is the scene material index unchanged, since
                    // materials are written in scene order.
                    w.WriteNumber("indices", ind); w.WriteNumber("material", mat);
                    w.WriteNumber("mode", Triangles); w.WriteEndObject();
                }
                if (edges is { } eg)
                {
                    w.WriteStartObject(); w.WriteStartObject("attributes");
                    w.WriteNumber("POSITION", eg); w.WriteEndObject();
                    // An edge primitive has no indices and uses the shared black edge material.
                    w.WriteNumber("material", edgeMaterial); w.WriteNumber("mode", Lines); w.WriteEndObject();
                }
                w.WriteEndArray(); w.WriteEndObject();
            }
            foreach (var (name, pos, col) in cloudMeshes)
            {
                w.WriteStartObject(); w.WriteString("name", name); w.WriteStartArray("primitives");
                w.WriteStartObject(); w.WriteStartObject("attributes");
                w.WriteNumber("POSITION", pos); w.WriteNumber("COLOR_0", col); w.WriteEndObject();
                // A point primitive (mode 0) with per-vertex colours and no material.
                w.WriteNumber("mode", 0); w.WriteEndObject();
                w.WriteEndArray(); w.WriteEndObject();
            }
            w.WriteEndArray();
            if (images.Count > 0)
            {
                w.WriteStartArray("images");
                for (int i = 0; i < images.Count; i++)
                {
                    var t = images[i];
                    w.WriteStartObject(); w.WriteString("name", t.Name);
                    // A GLB image refers to its bufferView with a MIME type, while a .gltf image
                    // embeds its bytes.
                    if (binary) { w.WriteNumber("bufferView", imageViews[i]); w.WriteString("mimeType", t.Mime); }
                    else w.WriteString("uri", "data:" + t.Mime + ";base64," + Convert.ToBase64String(t.Bytes));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("samplers"); w.WriteStartObject();
                w.WriteNumber("magFilter", 9729); w.WriteNumber("minFilter", 9987);   // LINEAR, LINEAR_MIPMAP_LINEAR
                w.WriteNumber("wrapS", 10497); w.WriteNumber("wrapT", 10497);        // REPEAT
                w.WriteEndObject(); w.WriteEndArray();
                w.WriteStartArray("textures");
                // Every texture uses the one shared sampler.
                for (int i = 0; i < images.Count; i++) { w.WriteStartObject(); w.WriteNumber("sampler", 0); w.WriteNumber("source", i); w.WriteEndObject(); }
                w.WriteEndArray();
            }
            w.WriteStartArray("materials");
            for (int i = 0; i < scene.Materials.Count; i++)
            {
                var m = scene.Materials[i];
                int? normal = normalOf.TryGetValue(i, out var nv) ? nv : null;
                // A textured material gets a white base factor so the texture colour passes
                // through unscaled, while its alpha still applies.
                if (texOf.TryGetValue(i, out var tv)) Material(w, m.Name, 1f, 1f, 1f, m.Alpha, m.Category, tv, m.Pbr, normal);
                else Material(w, m.Name, Linear(m.R), Linear(m.G), Linear(m.B), m.Alpha, m.Category, null, m.Pbr, normal);
            }
            // Opaque black, unlit by any texture; its index equals scene.Materials.Count, as the
            // edge primitives expect.
            if (anyEdges) Material(w, "Edges", 0f, 0f, 0f, 1f, null);
            w.WriteEndArray();
            w.WriteStartArray("accessors");
            // Accessor indices are positions in this list, in the order the Buffers methods were
            // called.
            foreach (var a in buffers.Accessors) { w.WriteStartObject(); a(w); w.WriteEndObject(); }
            w.WriteEndArray();
            w.WriteStartArray("bufferViews");
            foreach (var (off, len, target) in buffers.Views)
            {
                w.WriteStartObject(); w.WriteNumber("buffer", 0); w.WriteNumber("byteOffset", off); w.WriteNumber("byteLength", len);
                // Image views are stored with target 0, so they get no target field.
                if (target != 0) w.WriteNumber("target", target);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            while (buffers.Bin.Length % 4 != 0) buffers.Bin.WriteByte(0);
            w.WriteStartArray("buffers"); w.WriteStartObject(); w.WriteNumber("byteLength", buffers.Bin.Length);
            if (!binary)
                w.WriteString("uri", "data:application/octet-stream;base64,"
                    + Convert.ToBase64String(buffers.Bin.GetBuffer(), 0, (int)buffers.Bin.Length));
            w.WriteEndObject(); w.WriteEndArray();
            w.WriteEndObject();
        }
        // A .gltf is the JSON alone, with the bin already inside as a data URL.
        if (!binary) return json.ToArray();
        var jsonBytes = json.ToArray();
        // The JSON chunk is rounded up to 4 bytes, for example 101 bytes to 104.
        int jsonLen = (jsonBytes.Length + 3) & ~3;
        var binBytes = buffers.Bin.ToArray();
        // The total is the 12-byte header, the 8-byte JSON chunk header and the JSON, plus the BIN
        // chunk header and bytes when there is binary data.
        int total = 12 + 8 + jsonLen + (binBytes.Length > 0 ? 8 + binBytes.Length : 0);
        var glb = new byte[total];
        BinaryPrimitives.WriteUInt32LittleEndian(glb, 0x46546C67);         // "glTF"
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(8), (uint)total);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(12), (uint)jsonLen);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(16), 0x4E4F534A); // "JSON"
        jsonBytes.CopyTo(glb, 20);
        // The JSON padding is spaces, which keeps the chunk valid JSON.
        glb.AsSpan(20 + jsonBytes.Length, jsonLen - jsonBytes.Length).Fill((byte)' ');
        if (binBytes.Length > 0)
        {
            // The BIN chunk starts right after the padded JSON and is already 4-aligned.
            int b = 20 + jsonLen;
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(b), (uint)binBytes.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(b + 4), 0x004E4942);    // "BIN\0"
            binBytes.CopyTo(glb, b + 8);
        }
        return glb;
    }

    /// The extensions the materials use: transmission, IOR and emissive strength.
    static List<string> Extensions(MeshScene scene)
    {
        var used = new List<string>();
        // These three tests must stay in step with the extended test in Material.
        if (scene.Materials.Any(m => m.Pbr.Transmission > 0)) used.Add("KHR_materials_transmission");
        // An IOR of 1.5 is the glTF default, so only other values need the extension.
        if (scene.Materials.Any(m => Math.Abs(m.Pbr.Ior - 1.5) > 1e-6)) used.Add("KHR_materials_ior");
        if (scene.Materials.Any(m => m.Pbr.Emissive != null && m.Pbr.EmissiveStrength > 1))
            used.Add("KHR_materials_emissive_strength");
        return used;
    }

    /// <summary>
    /// Writes one metallic-roughness material, taking the base colour factor already in linear
    /// light, with an optional texture, look and normal map.
    /// </summary>
    static void Material(Utf8JsonWriter w, string name, float r, float g, float b, float a, string? category, int? texture = null, MaterialLook? look = null, int? normal = null)
    {
        // Without a look, the plain defaults supply metalness, roughness and the extension values.
        var p = look ?? MaterialLook.Plain;
        w.WriteStartObject();
        w.WriteString("name", name);
        w.WriteStartObject("pbrMetallicRoughness");
        w.WriteStartArray("baseColorFactor");
        w.WriteNumberValue(r); w.WriteNumberValue(g); w.WriteNumberValue(b); w.WriteNumberValue(a);
        w.WriteEndArray();
        if (texture is { } t) { w.WriteStartObject("baseColorTexture"); w.WriteNumber("index", t); w.WriteEndObject(); }
        w.WriteNumber("metallicFactor", Math.Round(p.Metalness, 4));
        w.WriteNumber("roughnessFactor", Math.Round(p.Roughness, 4));
        w.WriteEndObject();
        // The normal-map strength is written as the normalTexture scale.
        if (normal is { } n) { w.WriteStartObject("normalTexture"); w.WriteNumber("index", n); w.WriteNumber("scale", Math.Round(p.NormalStrength, 4)); w.WriteEndObject(); }
        if (p.Emissive is { } em)
        {
            var (er, eg, eb) = MeshScene.Rgb(em);
            w.WriteStartArray("emissiveFactor");                    // strength rides in the extension
            w.WriteNumberValue(Linear(er)); w.WriteNumberValue(Linear(eg)); w.WriteNumberValue(Linear(eb));
            w.WriteEndArray();
        }
        // Any alpha below 1 switches to blending; otherwise the default opaque mode applies.
        if (a < 1f) w.WriteString("alphaMode", "BLEND");
        // Both faces are always rendered.
        w.WriteBoolean("doubleSided", true);
        // The extensions object is written only when at least one of its three entries applies.
        bool extended = p.Transmission > 0 || Math.Abs(p.Ior - 1.5) > 1e-6 || (p.Emissive != null && p.EmissiveStrength > 1);
        if (extended)
        {
            w.WriteStartObject("extensions");
            if (p.Transmission > 0) { w.WriteStartObject("KHR_materials_transmission"); w.WriteNumber("transmissionFactor", Math.Round(p.Transmission, 4)); w.WriteEndObject(); }
            if (Math.Abs(p.Ior - 1.5) > 1e-6) { w.WriteStartObject("KHR_materials_ior"); w.WriteNumber("ior", Math.Round(p.Ior, 4)); w.WriteEndObject(); }
            if (p.Emissive != null && p.EmissiveStrength > 1) { w.WriteStartObject("KHR_materials_emissive_strength"); w.WriteNumber("emissiveStrength", Math.Round(p.EmissiveStrength, 4)); w.WriteEndObject(); }
            w.WriteEndObject();
        }
        // The category appears only as extras, which renderers ignore.
        if (category != null)
        {
            w.WriteStartObject("extras");
            w.WriteString("category", category);
            w.WriteEndObject();
        }
        w.WriteEndObject();
    }

    /// Reads a GLB's two chunks -- JSON document and binary bytes.
    public static (System.Text.Json.JsonDocument Json, byte[] Bin) ReadGlb(byte[] glb)
    {
        // The header needs at least 20 bytes and the glTF magic.
        if (glb.Length < 20 || BinaryPrimitives.ReadUInt32LittleEndian(glb) != 0x46546C67)
            throw new System.IO.InvalidDataException("Not a GLB file.");
        // The stored total length must equal the array length.
        if (BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(8)) != glb.Length) throw new System.IO.InvalidDataException("The GLB's length is wrong.");
        int jsonLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(12));
        // The first chunk must be JSON with a length that is a multiple of 4.
        if (BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(16)) != 0x4E4F534A || jsonLen % 4 != 0) throw new System.IO.InvalidDataException("The GLB's JSON chunk is wrong.");
        var json = System.Text.Json.JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, jsonLen));
        int b = 20 + jsonLen;
        // A GLB may end after the JSON chunk, in which case the bin is empty.
        if (b >= glb.Length) return (json, Array.Empty<byte>());
        int binLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(b));
        if (BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(b + 4)) != 0x004E4942 || binLen % 4 != 0)
            throw new System.IO.InvalidDataException("The GLB's BIN chunk is wrong.");
        // The BIN bytes are copied out of the GLB array.
        return (json, glb.AsSpan(b + 8, binLen).ToArray());
    }

    /// <summary>
    /// Appends bufferViews to one growing bin and keeps accessor writers for them, with each method
    /// returning the index of the accessor or view it added.
    /// </summary>
    sealed class Buffers(long limit, bool binary)
    {
        public readonly MemoryStream Bin = new();
        public readonly List<(int Offset, int Length, int Target)> Views = [];
        public readonly List<Action<Utf8JsonWriter>> Accessors = [];

        int View(ReadOnlySpan<byte> bytes, int target)
        {
            // The extra 3 allows for the alignment padding written before the view.
            if (Bin.Length + 3 + bytes.Length > limit)
                throw new CommandException($"The model is too large for one {(binary ? "GLB" : ".gltf")} file (at most {limit / 1000000} MB of geometry): export a part of it (a 3D view, some storeys), or as Fragments or USD.");
            while (Bin.Length % 4 != 0) Bin.WriteByte(0);
            // Both limits are below int.MaxValue, so the offset fits in an int.
            int offset = (int)Bin.Length;
            Bin.Write(bytes);
            Views.Add((offset, bytes.Length, target));
            return Views.Count - 1;
        }

        /// Z-up triples written Y-up as a VEC3 accessor, with min/max if bounds; colours (not turn) as they are.
        public int Vec3(float[] zUp, bool bounds, bool turn = true)
        {
            // Integer division counts whole triples only.
            int n = zUp.Length / 3;
            var yup = new float[n * 3];
            for (int i = 0; i < n; i++)
            {
                // With turn, each point is converted from Z-up to Y-up; without it, the triple is
                // copied as it is.
                var (x, y, z) = turn ? MeshMath.ToYUp(zUp[i * 3], zUp[i * 3 + 1], zUp[i * 3 + 2]) : (zUp[i * 3], zUp[i * 3 + 1], zUp[i * 3 + 2]);
                yup[i * 3] = (float)x; yup[i * 3 + 1] = (float)y; yup[i * 3 + 2] = (float)z;
            }
            // Min/max are each component's own, not a corner of the box.
            var (min, max) = MeshMath.Bounds(yup);
            // The floats are stored little-endian, four bytes each.
            var bytes = new byte[yup.Length * 4];
            for (int i = 0; i < yup.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), yup[i]);
            // The view starts 4-aligned, as float accessors require.
            int view = View(bytes, ArrayBuffer);
            Accessors.Add(w =>
            {
                w.WriteNumber("bufferView", view); w.WriteNumber("componentType", Float); w.WriteNumber("count", n);
                w.WriteString("type", "VEC3");
                if (bounds)
                {
                    w.WriteStartArray("min"); foreach (var v in min) w.WriteNumberValue(v); w.WriteEndArray();
                    w.WriteStartArray("max"); foreach (var v in max) w.WriteNumberValue(v); w.WriteEndArray();
                }
            });
            return Accessors.Count - 1;
        }

        /// UVs as a VEC2 accessor, V negated at write (the sampler repeats), never in the texture bytes themselves.
        public int Vec2Flip(float[] uv)
        {
            var bytes = new byte[uv.Length * 4];
            // A V of 0.25 is stored as -0.25, which under REPEAT samples the same texel row as
            // 0.75.
            for (int i = 0; i < uv.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), i % 2 == 1 ? -uv[i] : uv[i]);
            int view = View(bytes, ArrayBuffer);
            Accessors.Add(w =>
            {
                w.WriteNumber("bufferView", view); w.WriteNumber("componentType", Float);
                w.WriteNumber("count", uv.Length / 2); w.WriteString("type", "VEC2");
            });
            return Accessors.Count - 1;
        }

        /// <summary>
        /// Stores image bytes as a plain view with no target and no accessor.
        /// </summary>
        public int Raw(byte[] bytes) => View(bytes, 0);

        public int Indices(int[] indices)
        {
            // Each index is written as a 32-bit unsigned int, so meshes are not limited to 65,536
            // vertices.
            var bytes = new byte[indices.Length * 4];
            for (int i = 0; i < indices.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), (uint)indices[i]);
            int view = View(bytes, ElementArrayBuffer);
            Accessors.Add(w =>
            {
                w.WriteNumber("bufferView", view); w.WriteNumber("componentType", UnsignedInt);
                w.WriteNumber("count", indices.Length); w.WriteString("type", "SCALAR");
            });
            return Accessors.Count - 1;
        }
    }
}
