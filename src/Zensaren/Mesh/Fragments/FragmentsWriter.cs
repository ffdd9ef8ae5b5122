using System.IO.Compression;
using System.Text.Json;

namespace Zensaren.Mesh.Fragments;

/// <summary>
/// A mesh scene as a Fragments model, built with FlatBuilder in FragSchema's layout: every item
/// (the project, the building, each storey and element, parents first) with its local id, its
/// category, GlobalId and name; each element's bodies as shells, a profile a triangle, Y up, with
/// their material, one identity local transform and the element's global transform; and the
/// spatial structure, where an item's children stand grouped by category under it. The map offset
/// is the model's coordinates. Readers take the file deflated (zlib), as they write it.
/// </summary>
public static class FragmentsWriter
{
    public static byte[] Frag(MeshScene scene)
    {
        var b = new FlatBuilder();
        var ids = new List<uint>();
        var categories = new List<string>();
        var attributes = new List<int>();
        var guids = new List<string>();
        var guidItems = new List<uint>();
        var meshItems = new List<uint>();                  // each mesh's item, as an index into ids
        var shells = new List<int>();
        var boxes = new List<(float[] Min, float[] Max)>();
        var samples = new List<(uint Mesh, uint Material, uint Shell)>();

        uint project = Item(scene.Project, null, "IfcProject"), building = Item(scene.Building, null, "IfcBuilding");
        var groups = scene.Groups.Select(g => (Category(g.IfcClass), Node(Item(g.Name, g.GlobalId, g.IfcClass), [.. g.Elements.Select(Element)]))).ToList();
        int root = Group("IFCPROJECT", [Node(project, [("IFCBUILDING", Node(building, groups))])]);

        int globalTransforms = Structs(meshItems.Count, 8, FragSchema.SizeTransform, _ => Transform(0, 0, 0));
        int localTransforms = Structs(1, 8, FragSchema.SizeTransform, _ => Transform(0, 0, 0));
        int representations = Structs(boxes.Count, 4, FragSchema.SizeRepresentation, i =>
        {
            b.Pad(3);
            b.PutSbyte(FragSchema.RepresentationShell);
            var (min, max) = boxes[i];
            b.PutFloat(max[2]); b.PutFloat(max[1]); b.PutFloat(max[0]);
            b.PutFloat(min[2]); b.PutFloat(min[1]); b.PutFloat(min[0]);
            b.PutUint((uint)i);                            // the shell it draws
        });
        int sampleVector = Structs(samples.Count, 4, FragSchema.SizeSample, i =>
        {
            b.PutUint(0); b.PutUint(samples[i].Shell); b.PutUint(samples[i].Material); b.PutUint(samples[i].Mesh);
        });
        int materials = Structs(scene.Materials.Count, 1, FragSchema.SizeMaterial, i =>
        {
            MeshMaterial m = scene.Materials[i];
            b.PutSbyte(FragSchema.StrokeDefault);
            // A see-through material shows its back faces too.
            b.PutSbyte(m.Alpha < 1 ? FragSchema.RenderedFacesTwo : FragSchema.RenderedFacesOne);
            foreach (float c in (float[])[m.Alpha, m.B, m.G, m.R]) b.PutByte((byte)Math.Round(Math.Clamp(c, 0, 1) * 255));
        });
        int items = b.CreateUintVector(meshItems), shellVector = b.CreateOffsetVector(shells);
        b.StartObject(FragSchema.Meshes.Fields);
        var (ox, oy, oz) = MeshMath.ToYUp(scene.RootOffset.East, scene.RootOffset.North, scene.RootOffset.Orthometric);
        b.Prep(8, FragSchema.SizeTransform);
        Transform(ox, oy, oz);
        b.AddStruct(FragSchema.Meshes.Coordinates, b.Offset());
        b.AddOffset(FragSchema.Meshes.MeshesItems, items);
        b.AddOffset(FragSchema.Meshes.Samples, sampleVector);
        b.AddOffset(FragSchema.Meshes.Representations, representations);
        b.AddOffset(FragSchema.Meshes.Materials, materials);
        b.AddOffset(FragSchema.Meshes.Shells, shellVector);
        b.AddOffset(FragSchema.Meshes.LocalTransforms, localTransforms);
        b.AddOffset(FragSchema.Meshes.GlobalTransforms, globalTransforms);
        int meshes = b.EndObject();

        int localIds = b.CreateUintVector(ids), categoryVector = b.CreateStringVector(categories, shared: true);
        int guidVector = b.CreateStringVector(guids), guidItemVector = b.CreateUintVector(guidItems);
        int attributeVector = b.CreateOffsetVector(attributes), modelGuid = b.CreateString(Guid.NewGuid().ToString());
        b.StartObject(FragSchema.Model.Fields);
        b.AddOffset(FragSchema.Model.Guids, guidVector);
        b.AddOffset(FragSchema.Model.GuidsItems, guidItemVector);
        b.AddUint(FragSchema.Model.MaxLocalId, (uint)ids.Count);
        b.AddOffset(FragSchema.Model.LocalIds, localIds);
        b.AddOffset(FragSchema.Model.Categories, categoryVector);
        b.AddOffset(FragSchema.Model.Meshes, meshes);
        b.AddOffset(FragSchema.Model.Attributes, attributeVector);
        b.AddOffset(FragSchema.Model.Guid, modelGuid);
        b.AddOffset(FragSchema.Model.SpatialStructure, root);
        byte[] raw = b.Finish(b.EndObject());

        using var file = new MemoryStream();
        using (var z = new ZLibStream(file, CompressionLevel.Optimal)) z.Write(raw);
        return file.ToArray();

        static string Category(string ifcClass) => ifcClass.ToUpperInvariant();

        // An item: its local id (1, 2, ... in the order met), category, GlobalId and name.
        uint Item(string name, string? guid, string ifcClass)
        {
            uint id = (uint)ids.Count + 1;
            ids.Add(id);
            categories.Add(Category(ifcClass));
            if (guid is not null) { guids.Add(guid); guidItems.Add(id); }
            int data = b.CreateStringVector([JsonSerializer.Serialize<string[]>(["Name", name, "IFCLABEL"])]);
            b.StartObject(FragSchema.Attribute.Fields);
            b.AddOffset(FragSchema.Attribute.Data, data);
            attributes.Add(b.EndObject());
            return id;
        }

        // An element with a mesh of its own where it has bodies, a sample a body; its node holds its parts.
        (string, int) Element(MeshElement e)
        {
            uint id = Item(e.Name, e.GlobalId, e.IfcClass);
            if (e.Parts.Count > 0) meshItems.Add(id - 1);
            foreach (MeshPart p in e.Parts)
            {
                samples.Add(((uint)meshItems.Count - 1, (uint)p.Material, (uint)shells.Count));
                shells.Add(Shell(p));
            }
            return (Category(e.IfcClass), Node(id, [.. (e.Children ?? []).Select(Element)]));
        }

        // A node of the spatial structure: an item, its children in one group a category.
        int Node(uint id, List<(string Category, int Node)> children)
        {
            int kids = b.CreateOffsetVector([.. children.GroupBy(c => c.Category).Select(g => Group(g.Key, [.. g.Select(c => c.Node)]))]);
            b.StartObject(FragSchema.Spatial.Fields);
            b.AddUint(FragSchema.Spatial.LocalId, id, force: true);
            b.AddOffset(FragSchema.Spatial.Children, kids);
            return b.EndObject();
        }

        int Group(string category, List<int> nodes)
        {
            int kids = b.CreateOffsetVector(nodes), name = b.CreateSharedString(category);
            b.StartObject(FragSchema.Spatial.Fields);
            b.AddOffset(FragSchema.Spatial.Category, name);
            b.AddOffset(FragSchema.Spatial.Children, kids);
            return b.EndObject();
        }

        // A body as a shell: its corners Y up and each triangle a profile; past what a uint16
        // reaches, the big profiles with uint32 indices.
        int Shell(MeshPart p)
        {
            int n = p.Positions.Length / 3;
            bool big = n > FragSchema.MaxSmallPoints;
            var profiles = new List<int>();
            for (int t = 0; t + 2 < p.Indices.Length; t += 3)
            {
                int[] tri = p.Indices[t..(t + 3)];
                int indices = big ? b.CreateUintVector([.. tri.Select(i => (uint)i)]) : b.CreateUshortVector([.. tri.Select(i => (ushort)i)]);
                b.StartObject(FragSchema.ShellProfile.Fields);
                b.AddOffset(FragSchema.ShellProfile.Indices, indices);
                profiles.Add(b.EndObject());
            }
            int profileVector = b.CreateOffsetVector(profiles);
            var yUp = new float[n * 3];
            for (int i = 0; i < n; i++)
            {
                var (x, y, z) = MeshMath.ToYUp(p.Positions[i * 3], p.Positions[i * 3 + 1], p.Positions[i * 3 + 2]);
                (yUp[i * 3], yUp[i * 3 + 1], yUp[i * 3 + 2]) = ((float)x, (float)y, (float)z);
            }
            boxes.Add(MeshMath.Bounds(yUp));
            b.StartVector(FragSchema.SizeFloatVector, n, 4);
            for (int i = yUp.Length - 1; i >= 0; i--) b.PutFloat(yUp[i]);
            int points = b.EndVector(n);
            b.StartObject(FragSchema.Shell.Fields);
            b.AddOffset(big ? FragSchema.Shell.BigProfiles : FragSchema.Shell.Profiles, profileVector);
            b.AddOffset(FragSchema.Shell.Points, points);
            b.AddSbyte(FragSchema.Shell.Type, big ? FragSchema.ShellTypeBig : FragSchema.ShellTypeNone);
            return b.EndObject();
        }

        // A vector of fixed records, each put from its last byte to its first.
        int Structs(int count, int align, int size, Action<int> put)
        {
            b.StartVector(size, count, align);
            for (int i = count - 1; i >= 0; i--) put(i);
            return b.EndVector(count);
        }

        // A transform at a point with the axes unturned: y direction, x direction, then the position.
        void Transform(double x, double y, double z)
        {
            foreach (float v in (float[])[0, 1, 0, 0, 0, 1]) b.PutFloat(v);
            b.PutDouble(z); b.PutDouble(y); b.PutDouble(x);
        }
    }
}
