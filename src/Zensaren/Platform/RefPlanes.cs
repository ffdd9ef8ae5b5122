using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Reference planes: views of kind <c>plane</c> through an origin (<c>x</c>, <c>y</c>,
/// <c>z</c>), facing a bearing (degrees from +X) tilted up or down (<c>tilt</c>).</summary>
public static class RefPlanes
{
    /// <summary>Where a plane stands and the way it faces.</summary>
    public sealed record Plane(Vec3 Origin, Vec3 Normal);

    public static Plane Of(Entity plane)
    {
        double b = plane.Num("bearing") * Math.PI / 180, t = plane.Num("tilt") * Math.PI / 180;
        return new Plane(new Vec3(plane.Num("x"), plane.Num("y"), plane.Num("z")),
            new Vec3(Math.Cos(b) * Math.Cos(t), Math.Sin(b) * Math.Cos(t), Math.Sin(t)));
    }

    /// <summary>The attributes of the plane moved through a point and turned in plan by <paramref name="turn"/>
    /// degrees: about a fixed point where one is given (which carries the point round), else about the point.</summary>
    public static IEnumerable<KeyValuePair<string, JsonNode?>> Moved(Entity plane, Vec3 point, double turn, Vec3? about)
    {
        var at = point;
        if (about is { } pivot && Math.Abs(turn) > 1e-12)
        {
            double r = turn * Math.PI / 180, dx = point.X - pivot.X, dy = point.Y - pivot.Y;
            at = new Vec3(pivot.X + dx * Math.Cos(r) - dy * Math.Sin(r), pivot.Y + dx * Math.Sin(r) + dy * Math.Cos(r), point.Z);
        }
        var bearing = plane.Num("bearing") + turn;
        // The bearing is kept within a turn either way, as the view's field allows.
        bearing = Math.IEEERemainder(bearing, 360);
        yield return new("x", Math.Round(at.X, 6));
        yield return new("y", Math.Round(at.Y, 6));
        yield return new("z", Math.Round(at.Z, 6));
        yield return new("bearing", Math.Round(bearing, 6));
    }
}
