using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Bodies kept as they came from a file: a mesh under <c>body</c>, {vertices: [[x, y, z], …],
/// triangles: [[a, b, c], …]}, that stands for the element's geometry.</summary>
public static class StoredBodies
{
    public static bool Has(Entity e) => e.Attrs["body"] is JsonObject { } b && b["vertices"] is JsonArray && b["triangles"] is JsonArray;

    public static readonly GeometryProducer Geometry = (e, m, s) =>
    {
        if (!Has(e)) return null;
        var b = (JsonObject)e.Attrs["body"]!;
        var pts = ((JsonArray)b["vertices"]!).OfType<JsonArray>().Select(p => new Vec3(Json.Number(p[0]) ?? 0, Json.Number(p[1]) ?? 0, Json.Number(p[2]) ?? 0)).ToList();
        var tris = ((JsonArray)b["triangles"]!).OfType<JsonArray>().Select(t => ((int)(Json.Number(t[0]) ?? 0), (int)(Json.Number(t[1]) ?? 0), (int)(Json.Number(t[2]) ?? 0))).ToList();
        return SolidFromMesh.Build(pts, tris, e.Class) is { } solid
            ? new ElementGeometry([new GeometryPart(e.Name, Materials.DefaultColor, solid, null, "body")])
            : new ElementGeometry([], Diagnostics: ["The stored body is not closed."]);
    };
}
