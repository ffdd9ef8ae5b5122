using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>What a view's marks are drawn against: the model, the view and its kind, frame and scale,
/// the drafting standard, the view's drawn line-work, the request's arguments, and the geometry and
/// queries of the session.</summary>
public sealed class ViewContext
{
    public required IModelView Model { get; init; }
    public required Entity View { get; init; }
    public required string Kind { get; init; }
    public required StyleBook Book { get; init; }
    public ViewFrame Frame { get; init; } = ViewFrame.Plan;
    /// <summary>The scale's denominator (1:Scale).</summary>
    public double Scale { get; init; } = 100;
    public ViewDrawing Drawing { get; init; } = new([], [], null, null, null);
    public JsonObject Args { get; init; } = [];
    public IServices? Services { get; init; }
    public IQueryContext? Query { get; init; }
    public Func<string, ElementGeometry?>? Geometry { get; init; }

    /// <summary>One paper millimetre, in view units (metres).</summary>
    public double Mm => Scale / 1000;

    /// <summary>A plan point at a height, as the view sees it.</summary>
    public Vec2 Map(Vec2 p, double z = 0) => Frame.Map(new Vec3(p.X, p.Y, z));

    /// <summary>A model point as the view sees it.</summary>
    public Vec2 Map(Vec3 p) => Frame.Map(p);
}
