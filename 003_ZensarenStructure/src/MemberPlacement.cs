using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Moves and copies columns, beams and footings: their own points and turn are carried, a mirror
/// bows an arched member's rise the other way, and a copy keeps its original's type and storey.</summary>
internal sealed class MemberPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class is "IfcColumn" or "IfcBeam" or "IfcFooting";

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving) =>
        ctx.Replace(Bowed(e.With(attrs: Placement.Carried(e, t)), t));

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var id = Placement.DeepCopy(ctx, e, t);
        if (t.Mirrored) ctx.Replace(Bowed(ctx.Model.Get(id)!, t));
        return id;
    }

    /// <summary>A member's rise is its arc's bulge to the left of start→end, which a mirror puts on the right.</summary>
    private static Entity Bowed(Entity e, Placement2D t)
    {
        if (!t.Mirrored || Json.Number(e.Attrs["rise"]) is not { } rise) return e;
        var a = e.CloneAttrs();
        a["rise"] = -rise;
        return e.With(attrs: a);
    }
}
