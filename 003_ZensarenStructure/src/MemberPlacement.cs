using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Moves and copies columns, beams and footings: their own points and turn are carried, a copy keeps
/// its original's type and storey.</summary>
internal sealed class MemberPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class is "IfcColumn" or "IfcBeam" or "IfcFooting";

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving) => Placement.Own(ctx, e, t, moving);

    public string Copy(ICommandContext ctx, Entity e, Placement2D t) => Placement.DeepCopy(ctx, e, t);
}
