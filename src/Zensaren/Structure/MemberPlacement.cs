using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Moves and copies columns, beams and footings: their own points and turn are carried, a mirror
/// bows an arched member's rise the other way, a pad under a moved column is laid again, and a copy keeps its
/// original's type and storey.</summary>
internal sealed class MemberPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class is "IfcColumn" or "IfcBeam" or "IfcFooting";

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        // A pad that follows a column has no relation to it: each pad whose spot the move changes is laid again.
        var pads = e.Class != "IfcColumn" ? [] : ctx.Model.OfClass("IfcFooting").Where(f => f.PredefinedType == "PAD_FOOTING" && !moving.Contains(f.Id))
            .Select(f => (f, PadFootings.Spot(ctx.Model, f))).ToList();
        ctx.Replace(Bowed(e.With(attrs: Placement.Carried(e, t)), t));
        foreach (var (f, spot) in pads)
            if (PadFootings.Spot(ctx.Model, f) != spot) ctx.Replace(f);
    }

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
