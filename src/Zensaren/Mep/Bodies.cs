using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Mep;

/// <summary>The bodies a node is built of.</summary>
public static class Bodies
{
    /// <summary>One body of a node: its label, colour, solid and key.</summary>
    public sealed record Piece(string Label, string Color, Solid Solid, string Key);

    /// <summary>The node's casing: its size as a box (a disc for the round devices), turned and lifted as
    /// the node stands.</summary>
    public static IEnumerable<Piece> Of(IModelView m, Entity e, Role role, Vec3 size)
    {
        double w = size.X / 2, d = size.Y / 2;
        List<Vec2> outline = role.Symbol is "smokeDetector" or "heatDetector" or "sprinkler" or "light" or "stack" or "rise"
            ? [.. Chords.Ring(default, Math.Min(w, d))]
            : [new(-w, -d), new(w, -d), new(w, d), new(-w, d)];
        var foot = outline.Select(p => Nodes.ToWorld(m, e, role, new Vec3(p.X, p.Y, 0))).ToList();
        if (Prism.ExtrudeFootprint([.. foot.Select(p => p.Xy)], foot[0].Z, size.Z, "body") is { } body)
            yield return new Piece(role.Label, Nodes.Color(role), body, "body");
    }
}
