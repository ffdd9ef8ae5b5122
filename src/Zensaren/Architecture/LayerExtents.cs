using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Layers carried past (or short of) an element's edge: kept under <c>layerExtents</c> on a wall
/// or floor, or its type, as [{layer, edge, index?, offset, cuts?}]. A wall's layer extends at its
/// start, end, bottom or top; a floor's all round its outline or at one edge. A positive offset
/// carries the layer out, a negative one holds it back; one that cuts takes its piece out of what
/// it runs into.
/// </summary>
public static class LayerExtents
{
    public static readonly string[] WallEdges = ["start", "end", "bottom", "top"];

    public sealed record Extent(int Layer, string Edge, int? Index, double Offset, bool Cuts);

    /// <summary>A piece a layer is carried out by, beside its part.</summary>
    public sealed record Piece(Solid Solid, string? Material, string Name, string Key, bool Core, double Z0, double Z1);

    public static IReadOnlyList<Extent>? Of(Entity e) => Read(e.Attrs["layerExtents"]);

    private static IReadOnlyList<Extent>? Read(JsonNode? n) =>
        n is JsonArray a
            ? [.. a.OfType<JsonObject>().Where(x => Json.Number(x["layer"]) is not null && (string?)x["edge"] is not null)
                .Select(x => new Extent((int)Json.Number(x["layer"])!.Value, (string)x["edge"]!, Json.Number(x["index"]) is { } i ? (int)i : null,
                    Json.Number(x["offset"]) ?? 0, (bool?)x["cuts"] ?? false))]
            : null;

    public static JsonArray? ToJson(IReadOnlyList<Extent>? list) =>
        list is null || list.Count == 0 ? null : new JsonArray([.. list.Select(x =>
        {
            var o = new JsonObject { ["layer"] = x.Layer, ["edge"] = x.Edge, ["offset"] = x.Offset };
            if (x.Index is { } i) o["index"] = i;
            if (x.Cuts) o["cuts"] = true;
            return o;
        })]);

    /// <summary>Per-edge extents carried to the edge of the new outline that runs between the same
    /// corners; those whose edge is gone are dropped.</summary>
    public static IReadOnlyList<Extent> RemapEdges(IReadOnlyList<Extent> list, IReadOnlyList<Vec2> old, IReadOnlyList<Vec2> now)
    {
        int Find(Vec2 p) => Enumerable.Range(0, now.Count).FirstOrDefault(k => (now[k] - p).Length < 1e-6, -1);
        var kept = new List<Extent>();
        foreach (var x in list)
        {
            if (x.Index is not { } i) { kept.Add(x); continue; }
            if (i >= old.Count) continue;
            int a = Find(old[i]), b = Find(old[(i + 1) % old.Count]);
            if (a >= 0 && b == (a + 1) % now.Count) kept.Add(x with { Index = a });
        }
        return kept;
    }

    /// <summary>The element's extents over its type's: an element's own one for a layer and edge
    /// stands in place of the type's.</summary>
    public static IReadOnlyList<Extent> Effective(Entity e, IModelView m)
    {
        var own = Of(e) ?? [];
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        var inherited = type is null ? [] : (Of(type) ?? []).Where(t => !own.Any(o => o.Layer == t.Layer && o.Edge == t.Edge));
        return [.. own, .. inherited];
    }

    /// <summary>How far the layer runs past the edge.</summary>
    public static double Offset(IReadOnlyList<Extent> list, int layer, string edge) =>
        list.Where(x => x.Layer == layer && x.Edge == edge).Sum(x => x.Offset);

    /// <summary>Adds the piece, joined to the part of its key and material where there is one and the
    /// union holds; on its own otherwise.</summary>
    public static void AddJoined(List<GeometryPart> parts, GeometryPart piece, ISolidBooleans? booleans)
    {
        int at = parts.FindIndex(p => p.Key == piece.Key && p.Material == piece.Material);
        if (at >= 0 && booleans is not null)
            try
            {
                if (booleans.Union([parts[at].Solid, piece.Solid], parts[at].Solid.Tag) is { } joined) { parts[at] = parts[at] with { Solid = joined }; return; }
            }
            catch (InvalidOperationException) { }
        parts.Add(piece);
    }

    /// <summary>The parts with the cutting pieces of other walls' extents taken out where they run in.</summary>
    public static List<GeometryPart> CutBy(Entity e, IModelView m, IServices? services, List<GeometryPart> parts, List<string> problems)
    {
        if (services?.Get<ISolidBooleans>() is not { } booleans) return parts;
        var cutters = m.OfClass("IfcWall").Where(w => w.Id != e.Id && Effective(w, m).Any(x => x.Cuts && x.Offset > 0))
            .SelectMany(w => Walls.ExtentPieces(w, m, services, true, null)).Select(p => p.Solid).ToList();
        if (cutters.Count == 0) return parts;
        return [.. parts.Select(p =>
        {
            try { return booleans.Difference(p.Solid, cutters, p.Solid.Tag) is { } cut && Measure.Volume(cut) > 1e-9 ? p with { Solid = cut } : null; }
            catch (InvalidOperationException ex) { problems.Add($"{p.Name}: a layer running in could not be taken out ({ex.Message})."); return p; }
        }).OfType<GeometryPart>()];
    }

    /// <summary>Each edge's offset for the layer, from the outline's and the edge's extents; null when
    /// none moves an edge.</summary>
    public static double[]? SlabDistances(IReadOnlyList<Extent> list, int layer, int n, Func<Extent, double> distance)
    {
        var d = new double[n];
        foreach (var x in list.Where(x => x.Layer == layer))
        {
            if (x.Edge == "outline") for (int i = 0; i < n; i++) d[i] += distance(x);
            else if (x.Edge == "edge" && x.Index is { } i && i >= 0 && i < n) d[i] += distance(x);
        }
        return d.All(v => Math.Abs(v) < 1e-12) ? null : d;
    }

    /// <summary>The outline with each edge moved out by its distance; the outline itself where no edge
    /// moves, null where the moves leave no outline.</summary>
    public static IReadOnlyList<Vec2>? SlabContour(IReadOnlyList<Vec2> pts, IReadOnlyList<Extent> list, int layer, Func<Extent, double> distance)
    {
        if (SlabDistances(list, layer, pts.Count, distance) is not { } d) return pts;
        var ring = Polygon2.EnsureCcw(pts).ToList();
        if (Polygon2.SignedArea(pts) < 0) d = [.. d.Reverse().Skip(1), d[^1]];
        int n = ring.Count;
        var moved = new List<Vec2>();
        for (int i = 0; i < n; i++)
        {
            // Corner i joins the edge before it and the edge from it, each moved out along its right normal.
            int p = (i + n - 1) % n;
            Vec2 d0 = (ring[i] - ring[p]).Normalized(), d1 = (ring[(i + 1) % n] - ring[i]).Normalized();
            Vec2 a = ring[p] - d0.Perp * d[p], b = ring[i] - d1.Perp * d[i];
            double cross = Vec2.Cross(d0, d1);
            moved.Add(Math.Abs(cross) < 1e-12 ? b : a + d0 * (Vec2.Cross(b - a, d1) / cross));
        }
        // An edge moved past the one across from it turns round: the outline is gone.
        for (int i = 0; i < n; i++)
            if (Vec2.Dot(moved[(i + 1) % n] - moved[i], ring[(i + 1) % n] - ring[i]) <= 1e-12) return null;
        return Polygon2.SignedArea(moved) > 1e-9 ? moved : null;
    }
}
