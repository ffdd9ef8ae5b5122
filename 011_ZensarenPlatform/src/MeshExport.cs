using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Mesh;
using Zensaren.Mesh.Fragments;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// export.mesh {format: glb|gltf|usda|usdz|frag}: the session's elements as one mesh file, in the
/// project's, the building's and the storeys' order (what no storey holds goes under the site).
/// The file is the reply's payload; the result names it.
/// </summary>
public static class MeshExport
{
    private static readonly string[] SpatialClasses = ["IfcProject", "IfcSite", "IfcBuilding", Spatial.Storey];

    public static JsonObject Run(IQueryContext q, JsonObject a)
    {
        string format = ((string?)a["format"] ?? "glb").Trim().ToLowerInvariant();
        if (format is not ("glb" or "gltf" or "usda" or "usdz" or "frag"))
            throw new CommandException($"A mesh is exported as glb, gltf, usda, usdz or frag, not „{format}”.");
        MeshScene scene = Scene(q);
        byte[] file = format switch
        {
            "glb" => GltfWriter.Glb(scene),
            "gltf" => GltfWriter.Gltf(scene),
            "usda" => UsdWriter.Usda(scene),
            "frag" => FragmentsWriter.Frag(scene),
            _ => UsdWriter.Usdz(scene),
        };
        return new JsonObject
        {
            ["format"] = format,
            ["name"] = $"{UsdWriter.Identifier(scene.Project)}.{format}",
            ["elements"] = scene.Groups.Sum(g => g.Elements.Sum(e => e.Flatten().Count())),
            ["payload"] = JsonValue.Create(file),
        };
    }

    /// <summary>The model as a mesh scene: each element with its bodies, edges and the elements it is made of.</summary>
    public static MeshScene Scene(IQueryContext q)
    {
        IModelView m = q.Model;
        var survey = Location.Survey(m);
        var scene = new MeshScene
        {
            Project = Spatial.Project(m)?.Name ?? "Project",
            Building = m.OfClass("IfcBuilding").FirstOrDefault()?.Name ?? "Building",
            // A translation carries the map position only where the plan is not turned against north.
            RootOffset = survey is not null && (Location.Base(m).NorthAngle ?? 0) == 0
                ? new MeshOffset(survey.Easting - Location.Base(m).At.X, survey.Northing - Location.Base(m).At.Y, survey.Elevation)
                : default,
        };
        var materialOf = new Dictionary<(string?, string), int>();
        var groups = Spatial.Storeys(m).ToDictionary(s => s.Id, s => new MeshGroup(s.Name, s.GlobalId, s.Class, s.Num("elevation")));
        MeshGroup? site = null;

        foreach (Entity e in m.Entities)
        {
            if (SpatialClasses.Contains(e.Class) || m.RelatingOf(e.Id, Assemblies.Aggregates) is { } parent && !SpatialClasses.Contains(parent.Class))
                continue;                                    // a part: its assembly writes it
            if (Element(e) is not { } element) continue;
            var group = Spatial.StoreyOf(m, e.Id) is { } s ? groups[s.Id]
                : site ??= m.OfClass("IfcSite").FirstOrDefault() is { } st ? new MeshGroup(st.Name, st.GlobalId, st.Class, 0) : new MeshGroup("Site", "site", "IfcSite", 0);
            group.Elements.Add(element);
        }
        if (site is not null) scene.Groups.Add(site);
        scene.Groups.AddRange(groups.Values.Where(g => g.Elements.Count > 0));
        return scene;

        MeshElement? Element(Entity e)
        {
            var element = new MeshElement(e.Name, e.GlobalId, e.Class, Types.Of(m, e)?.Name);
            if (q.Geometry(e.Id) is { } g)
            {
                var edges = new List<float>();
                foreach (GeometryPart p in g.Parts) element.Parts.Add(Part(p, edges));
                element.Edges = [.. edges];
            }
            var children = m.RelatedOf(e.Id, Assemblies.Aggregates).Select(Element).OfType<MeshElement>().ToList();
            if (children.Count > 0) element.Children = children;
            return element.Parts.Count > 0 || children.Count > 0 ? element : null;
        }

        MeshPart Part(GeometryPart p, List<float> edges)
        {
            var material = p.Material is not null ? m.Get(p.Material) : null;
            if (!materialOf.TryGetValue((p.Material, p.Color), out int index))
            {
                var (r, gr, b) = MeshScene.Rgb(p.Color);
                float alpha = 1 - (float)Math.Clamp(material?.NumOrNull("transparency") ?? 0, 0, 1);
                scene.Materials.Add(new MeshMaterial(material?.Name ?? p.Name, r, gr, b, alpha));
                materialOf[(p.Material, p.Color)] = index = scene.Materials.Count - 1;
            }
            // Each face gets its own corners, so its normal stays flat; its loops are its edges.
            Solid s = p.Solid;
            var positions = new List<float>();
            var normals = new List<float>();
            var indices = new List<int>();
            var seen = new HashSet<(int, int)>();
            foreach (Face f in s.Faces)
            {
                var at = new Dictionary<int, int>();
                foreach (var (x, y, z) in FaceTriangles.Of(s.Vertices, f))
                    foreach (int v in (int[])[x, y, z])
                    {
                        if (!at.TryGetValue(v, out int k))
                        {
                            at[v] = k = positions.Count / 3;
                            positions.AddRange([(float)s.Vertices[v].X, (float)s.Vertices[v].Y, (float)s.Vertices[v].Z]);
                            normals.AddRange([(float)f.Normal.X, (float)f.Normal.Y, (float)f.Normal.Z]);
                        }
                        indices.Add(k);
                    }
                foreach (int[] loop in f.Holes.Prepend(f.Outer))
                    for (int i = 0; i < loop.Length; i++)
                    {
                        int u = loop[i], w = loop[(i + 1) % loop.Length];
                        if (!seen.Add((Math.Min(u, w), Math.Max(u, w)))) continue;
                        Vec3 pa = s.Vertices[u], pb = s.Vertices[w];
                        edges.AddRange([(float)pa.X, (float)pa.Y, (float)pa.Z, (float)pb.X, (float)pb.Y, (float)pb.Z]);
                    }
            }
            return new MeshPart([.. positions], [.. normals], [.. indices], index);
        }
    }
}
