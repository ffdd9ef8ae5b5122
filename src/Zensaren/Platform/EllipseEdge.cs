using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// An outline's edge that runs along an ellipse from its corner to the next: the ellipse's centre C,
/// its major axis M (a unit direction), and its semi-axes A (along M) and B. An outline keeps them
/// under <c>ellipses</c>, one entry per edge, null for an edge that is not elliptical.
/// </summary>
public sealed record EllipseEdge(Vec2 C, Vec2 M, double A, double B)
{
    /// <summary>The angle of a point on the ellipse.</summary>
    public double Param(Vec2 p)
    {
        var d = p - C;
        return Math.Atan2(Vec2.Dot(d, M.Perp) / B, Vec2.Dot(d, M) / A);
    }

    public Vec2 At(double t) => C + M * (A * Math.Cos(t)) + M.Perp * (B * Math.Sin(t));

    /// <summary>Where the arc from a to b starts and how far it sweeps, the short way round.</summary>
    public (double From, double Sweep) Span(Vec2 a, Vec2 b)
    {
        double from = Param(a), sweep = Param(b) - from;
        while (sweep > Math.PI) sweep -= 2 * Math.PI;
        while (sweep <= -Math.PI) sweep += 2 * Math.PI;
        return (from, sweep);
    }

    /// <summary>The edge's points, a first and b left out, in steps of at most 7.5°.</summary>
    public IEnumerable<Vec2> Points(Vec2 a, Vec2 b)
    {
        var (from, sweep) = Span(a, b);
        int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 24)));
        yield return a;
        for (int k = 1; k < n; k++) yield return At(from + sweep * k / n);
    }

    /// <summary>The stored ellipses for n edges, or null where there are none.</summary>
    public static EllipseEdge?[]? Read(JsonNode? n, int count)
    {
        if (n is not JsonArray a || a.Count != count) return null;
        var list = a.Select(x => x is JsonObject o && Json.Number(o["a"]) is > 0 and var ra && Json.Number(o["b"]) is > 0 and var rb
            ? new EllipseEdge(Args.PointOf(o["centre"]), Args.PointOf(o["major"]).Normalized(), ra, rb) : null).ToArray();
        return list.All(x => x is null) ? null : list;
    }

    public static EllipseEdge?[]? Of(Entity e, string key) => Read(e.Attrs["ellipses"], ArcOutline.CornersOf(e, key).Count);

    /// <summary>The ellipses an edit gives for the corners, else the old ones while they still fit.</summary>
    public static EllipseEdge?[]? Arg(JsonObject a, IReadOnlyList<Vec2> corners, Entity? was) =>
        a.ContainsKey("ellipses") ? Read(a["ellipses"], corners.Count) : was is null ? null : Read(was.Attrs["ellipses"], corners.Count);

    public static void Write(JsonObject attrs, IReadOnlyList<EllipseEdge?>? list)
    {
        if (list is null || list.All(x => x is null)) { attrs.Remove("ellipses"); return; }
        attrs["ellipses"] = new JsonArray([.. list.Select(x => x is null ? null : (JsonNode)new JsonObject
        {
            ["centre"] = new JsonArray(x.C.X, x.C.Y), ["major"] = new JsonArray(x.M.X, x.M.Y), ["a"] = x.A, ["b"] = x.B,
        })]);
    }
}
