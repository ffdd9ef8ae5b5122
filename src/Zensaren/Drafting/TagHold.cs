using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>How a tag holds on to its element: it keeps where the element stood when it was tagged
/// (<c>hold</c>), and its points shift as far as the element has moved since.</summary>
public static class TagHold
{
    /// <summary>Whether the tag's element moves with this move.</summary>
    public static bool Moves(IModelView m, string element, IReadOnlySet<string> moving) => moving.Contains(element);

    /// <summary>An element's place in plan: the middle of its start and end, its own point (at, or x and y), or the middle of its points.</summary>
    public static Vec2? PointOf(Entity e)
    {
        if (e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray) return (Args.PointOf(e.Attrs["start"]) + Args.PointOf(e.Attrs["end"])) * 0.5;
        foreach (var key in new[] { "at", "position", "location", "point" })
            if (Args.TryPoint(e.Attrs[key]) is { } p) return p;
        if (Json.Number(e.Attrs["x"]) is { } x && Json.Number(e.Attrs["y"]) is { } y) return new Vec2(x, y);
        foreach (var key in new[] { "points", "path", "contour", "parcel", "outline" })
            if (e.Attrs[key] is JsonArray { Count: > 0 } a && a.Select(Args.TryPoint).OfType<Vec2>().ToList() is { Count: > 0 } pts)
                return new Vec2((pts.Min(q => q.X) + pts.Max(q => q.X)) / 2, (pts.Min(q => q.Y) + pts.Max(q => q.Y)) / 2);
        return null;
    }

    /// <summary>The shift that carries the tag's points with its element, seen in the view along
    /// <paramref name="right"/> and <paramref name="up"/>; null when the tag holds nothing or its element is gone. A door or window stands where its hole is, as the walls' openings give it.</summary>
    public static Func<Vec2, Vec2>? Follow(IModelView m, Entity tag, Entity? e, Vec3 right, Vec3 up, bool plan, Func<string, ElementGeometry?>? geometry = null, IServices? services = null)
    {
        if (e is null || Args.TryPoint(tag.Attrs["hold"]) is not { } was || (PointOf(e) ?? Tags.FillPoint(m, e, services)) is not { } now) return null;
        var d = now - was;
        if (d.Length < 1e-9) return null;
        var shift = plan ? d : new Vec2(d.X * right.X + d.Y * right.Y, d.X * up.X + d.Y * up.Y);
        return p => p + shift;
    }
}
