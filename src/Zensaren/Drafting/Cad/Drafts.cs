using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>Drafted shapes: IfcAnnotation DRAFT elements, each holding its vector ink (<c>shape</c>) and
/// maybe a hatch (<c>hatch.loops</c>).</summary>
public static class Drafts
{
    public static Shape? ShapeOf(Entity e) => Shape.From(e.Attrs["shape"]);

    /// <summary>The drafted shape of that id; one shown as a ghost of another view is taken only when
    /// <paramref name="ghost"/> allows it.</summary>
    public static Entity Require(IModelView m, string id, bool ghost = false) =>
        m.Get(id) is { Class: "IfcAnnotation", PredefinedType: "DRAFT" } e
            ? ghost || !e.Bool("ghost") ? e : throw new CommandException("The shape is a ghost of another view: change it there.")
            : throw new CommandException("There is no such drafted shape.");

    /// <summary>Writes the shape's new ink.</summary>
    public static void Set(ICommandContext ctx, Entity e, Shape s)
    {
        var a = e.CloneAttrs();
        a["shape"] = s.ToJson();
        ctx.Replace(e.With(attrs: a));
    }

    /// <summary>The hatch's loops, each a ring of points.</summary>
    public static IEnumerable<IEnumerable<Vec2>> HatchLoops(Entity e) =>
        (e.Attrs["hatch"]?["loops"] as JsonArray ?? []).OfType<JsonArray>().Select(l => l.Select(Args.TryPoint).OfType<Vec2>());
}
