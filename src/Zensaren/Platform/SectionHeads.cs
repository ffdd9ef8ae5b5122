using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A section's heads, each drawn at an end of its line or dragged off it: the offset of
/// each end's head is kept in the view's <c>heads</c> (<c>{"a": [dx, dy], "b": [dx, dy]}</c>).
/// Views.Register registers them with the views; the tree names nothing that they add to the
/// engine, so they register nothing of their own.</summary>
public static class SectionHeads
{
    public static void Register(IModuleRegistry r) { }

    /// <summary>How far the head of an end (<c>a</c> or <c>b</c>) stands off its end; none where it was not moved.</summary>
    public static Vec2 Offset(Entity section, string end) =>
        section.Attrs["heads"]?[end] is JsonArray { Count: >= 2 } d && Json.Number(d[0]) is { } x && Json.Number(d[1]) is { } y
            ? new Vec2(x, y) : default;
}
