using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The holes in an element's outline (attrs "holes": each {points, arcs?}), each an outline of its
/// own with arcs, lying inside the element's contour.
/// </summary>
public static class OutlineHoles
{
    public const string Key = "holes";

    public sealed record Hole(IReadOnlyList<Vec2> Corners, double[]? Rises)
    {
        public IReadOnlyList<Vec2> Built => ArcOutline.Points(Corners, Rises);

        /// <summary>The hole's edges that are ellipse arcs, where it has any.</summary>
        public IReadOnlyList<EllipseEdge?>? Ellipses { get; init; }
    }

    public static IReadOnlyList<Hole> Of(Entity e) => Read(e.Attrs[Key]);

    /// <summary>The hole a request names by its index ("hole"), or null where it names none there is.</summary>
    public static int? Index(JsonObject a, Entity e) =>
        Zensaren.Model.Json.Number(a["hole"]) is { } i && i >= 0 && i == Math.Floor(i) && i < Of(e).Count ? (int)i : null;

    /// <summary>The area the holes take, arcs included.</summary>
    public static double Area(Entity e) => Of(e).Sum(h => Math.Abs(ArcOutline.SignedArea(h.Corners, h.Rises)));

    /// <summary>The holes widened into points.</summary>
    public static List<IReadOnlyList<Vec2>> Built(Entity e) => [.. Of(e).Select(h => h.Built)];

    /// <summary>Whether every point lies inside the element's outline.</summary>
    public static bool Holds(Entity e, IReadOnlyList<Vec2> pts)
    {
        var outline = ArcOutline.BuiltOf(e);
        return outline.Count >= 3 && pts.Count > 0 && pts.All(p => Polygon2.Contains(outline, p));
    }

    /// <summary>The element's attributes with one more hole, drawn by the request's points and arcs.</summary>
    public static JsonObject Added(Entity e, JsonObject a)
    {
        var corners = Args.Points(a);
        var hole = Checked(ArcOutline.BuiltOf(e), corners, ArcOutline.RisesArg(a["arcs"], corners.Count, null));
        var attrs = e.CloneAttrs();
        attrs[Key] = ToJson([.. Of(e), hole]);
        return attrs;
    }

    public static JsonObject Removed(Entity e, int i)
    {
        var holes = Of(e).ToList();
        holes.RemoveAt(i);
        var attrs = e.CloneAttrs();
        if (holes.Count > 0) attrs[Key] = ToJson(holes); else attrs.Remove(Key);
        return attrs;
    }

    public static JsonObject Replaced(Entity e, int i, IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises)
    {
        var holes = Of(e).ToList();
        holes[i] = Checked(ArcOutline.BuiltOf(e), corners, rises);
        var attrs = e.CloneAttrs();
        attrs[Key] = ToJson(holes);
        return attrs;
    }

    /// <summary>Sets the holes a request gives ("holes": outlines, or {points, arcs}), inside the
    /// attributes' own contour; a request without holes clears them.</summary>
    public static void Apply(JsonObject attrs, JsonObject args)
    {
        var outline = ArcOutline.BuiltOf(new Entity("", "", "", attrs));
        var holes = args[Key] is JsonArray a
            ? a.Select(h => h is JsonObject o ? o : new JsonObject { ["points"] = h?.DeepClone() })
                .Select(o => (Points: Args.Points(o), Arcs: o["arcs"]))
                .Select(h => Checked(outline, h.Points, ArcOutline.RisesArg(h.Arcs, h.Points.Count, null))).ToList()
            : [];
        if (holes.Count > 0) attrs[Key] = ToJson(holes); else attrs.Remove(Key);
    }

    private static Hole Checked(IReadOnlyList<Vec2> outline, IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises)
    {
        var (built, r) = ArcOutline.Check(corners, rises, "A hole");
        if (outline.Count < 3 || !ArcOutline.Points(built, r).All(p => Polygon2.Contains(outline, p)))
            throw new CommandException("A hole lies inside the outline.");
        return new Hole(built, r);
    }

    private static List<Hole> Read(JsonNode? node) =>
        node is JsonArray a
            ? [.. a.OfType<JsonObject>().Select(o => (Corners: Args.Points(new JsonObject { ["points"] = o["points"]?.DeepClone() }), Arcs: o["arcs"]))
                .Where(h => h.Corners.Count >= 3)
                .Select(h => new Hole(h.Corners, ArcOutline.Rises(h.Arcs, h.Corners.Count)?.ToArray()))]
            : [];

    private static JsonArray ToJson(IEnumerable<Hole> holes) => new([.. holes.Select(h =>
    {
        var o = new JsonObject { ["points"] = new JsonArray([.. h.Corners.Select(p => (JsonNode)new JsonArray(p.X, p.Y))]) };
        ArcOutline.Write(o, h.Rises);
        return (JsonNode)o;
    })]);
}
