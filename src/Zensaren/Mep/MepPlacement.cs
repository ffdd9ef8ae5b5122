using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Moving and copying MEP elements: a node is carried with its position and rotation and the runs
/// ending on it are followed again; a run's points are carried, and its branches follow.</summary>
public sealed class MepPlacement : IElementPlacement, IElementUpdate
{
    public bool Handles(Entity e) => Nodes.IsNode(e) || Runs.IsRun(e);

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        ctx.Replace(e.With(attrs: Carried(e, t)));
        // The runs carried in the same move keep their own points; the others follow the node.
        if (Nodes.IsNode(e)) Runs.RefollowOn(ctx, e.Id, moving);
        else Runs.Refollow(ctx, e.Id, moving);
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var copy = new Entity(ctx.NewId(), e.Class, e.Name, Carried(e, t), e.PredefinedType);
        ctx.Add(copy);
        if (Spatial.StoreyOf(ctx.Model, e.Id) is { } storey) Spatial.Contain(ctx, storey.Id, copy.Id);
        return copy.Id;
    }

    /// <summary>The attributes carried by the move; a node's position too.</summary>
    private static System.Text.Json.Nodes.JsonObject Carried(Entity e, Placement2D t)
    {
        var attrs = Placement.Carried(e, t);
        if (Nodes.IsNode(e))
        {
            var at = t.Point(Nodes.Position(e));
            attrs["x"] = Math.Round(at.X, 9);
            attrs["y"] = Math.Round(at.Y, 9);
        }
        return attrs;
    }
}
