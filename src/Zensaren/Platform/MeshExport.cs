using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Mesh;
using Zensaren.Mesh.Fragments;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// export.mesh {format: glb|gltf|usda|usdz|frag, viewId? | storeyIds?}: the session's elements as one mesh
/// file, in the project's, the building's and the storeys' order (what no storey holds goes under the
/// site), with its shown point clouds; or only what a 3D view shows, or only some storeys' elements.
/// The file is the reply's payload; the result names it.
/// </summary>
public static class MeshExport
{
    private static readonly string[] SpatialClasses = ["IfcProject", "IfcSite", "IfcBuilding", Spatial.Storey];

    /// <summary>About the most points a cloud gives the file: its coarsest levels that fit.</summary>
    public const int CloudPoints = 2_000_000;

    public static JsonObject Run(IQueryContext q, JsonObject a)
    {
        string format = ((string?)a["format"] ?? "glb").Trim().ToLowerInvariant();
        if (format is not ("glb" or "gltf" or "usda" or "usdz" or "frag"))
            throw new CommandException($"A mesh is exported as glb, gltf, usda, usdz or frag, not „{format}”.");
        MeshScene scene = Scene(q, a);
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

    /// <summary>The model, or the part of it a request picks, as a mesh scene: each element with its
    /// bodies, edges and the elements it is made of, and each shown, indexed point cloud.</summary>
    public static MeshScene Scene(IQueryContext q, JsonObject? a = null)
    {
        IModelView m = q.Model;
        var (keeps, graphics, clouds) = Selection(m, a);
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
            var storey = Spatial.StoreyOf(m, e.Id);
            if (!keeps(e, storey) || Element(e) is not { } element) continue;
            var group = storey is { } s ? groups[s.Id]
                : site ??= m.OfClass("IfcSite").FirstOrDefault() is { } st ? new MeshGroup(st.Name, st.GlobalId, st.Class, 0) : new MeshGroup("Site", "site", "IfcSite", 0);
            group.Elements.Add(element);
        }
        if (site is not null) scene.Groups.Add(site);
        scene.Groups.AddRange(groups.Values.Where(g => g.Elements.Count > 0));
        foreach (Entity link in clouds ? PointCloudLinks.All(m) : [])
            if (PointCloudLinks.LookIn(graphics, link) is { Shown: true } look && PointCloudLinks.Sample(m, link, look, CloudPoints) is { P.Length: > 0 } cloud)
                scene.Clouds.Add(new MeshCloud(link.Name, cloud.P, cloud.Col));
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

    /// <summary>Which elements go in (by the element and its storey) and how the clouds are seen: what a
    /// 3D view shows (its storeys, what it does not hide; what no storey holds stays), only the elements
    /// of some storeys (no cloud), else all.</summary>
    internal static (Func<Entity, Entity?, bool> Keeps, JsonObject? Graphics, bool Clouds) Selection(IModelView m, JsonObject? a)
    {
        if ((string?)a?["viewId"] is { } id)
        {
            var view = Views.Find(m, id) is { } v && v.Str("kind") == "3d" ? v : throw new CommandException($"There is no 3D view {id}.");
            var seen = VisibilityGraphics.Of(m, view);
            var set = GraphicsSets.Of(m, view);
            var shown = Views.StoreyDisplay.From(set?["storeys"]);
            return ((e, s) => !seen.Hides(e) && (shown.Mode != "some" || s is null || shown.Storeys.Contains(s.Id)), set, true);
        }
        if (a?["storeyIds"] is JsonArray ids)
        {
            var picked = ids.Select(n => Spatial.Require(m, (string?)n, Spatial.Storey).Id).ToHashSet();
            return ((_, s) => s is not null && picked.Contains(s.Id), null, false);
        }
        return ((_, _) => true, null, true);
    }
}
