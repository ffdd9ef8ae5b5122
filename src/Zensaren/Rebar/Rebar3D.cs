using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// Bars between their views and the model: the plane a view draws on, each drawn bar laid in space (its
/// count side by side into the view, its array across it), and bars in space cut and seen by a view.
/// </summary>
public static class Rebar3D
{
    /// <summary>The most dots and lines one element's bars draw in a view.</summary>
    public const int Limit = 20000;

    /// <summary>A view's drawing plane in the model: its origin, its right and up, and its normal towards the viewer.</summary>
    public sealed record Plane(Vec3 Origin, Vec3 Right, Vec3 Up)
    {
        public Vec3 Normal => Vec3.Cross(Right, Up);

        public Vec3 Lift(Vec2 p, double depth = 0) => Origin + Right * p.X + Up * p.Y + Normal * depth;

        public (Vec2 P, double Depth) Drop(Vec3 p) =>
            (new Vec2(Vec3.Dot(p - Origin, Right), Vec3.Dot(p - Origin, Up)), Vec3.Dot(p - Origin, Normal));
    }

    /// <summary>Copies of a drawn bar into its view's depth ("across": offsets in metres).</summary>
    public static class Across
    {
        public static IReadOnlyCollection<double>? Of(Entity e) =>
            e.Attrs["across"] is JsonArray { Count: > 0 } a ? [.. a.Select(Json.Number).OfType<double>()] : null;
    }

    /// <summary>The plane a view draws on: a plan's is its storey's level; a section's or an elevation's stands at
    /// its origin facing its bearing; a 3D view has none.</summary>
    public static Plane? FrameOf(IModelView m, IServices? services, Entity? view)
    {
        if (view is null) return null;
        switch (view.Str("kind"))
        {
            case "plan":
                var z = (view.Str("storeyId") is { } s ? m.Get(s)?.Num("elevation") : null) ?? 0;
                return new Plane(new Vec3(0, 0, z), new Vec3(1, 0, 0), new Vec3(0, 1, 0));
            case "section" or "elevation":
                // As the view draws: looking along its look, across from its line's start (an elevation's from the origin).
                if (Views.Look(view) is not { } look) return null;
                var from = SectionPaths.LineOf(view)?.Path[0] ?? default;
                return new Plane(new Vec3(from.X, from.Y, 0), new Vec3(look.Y, -look.X, 0).Normalized(), Vec3.UnitZ);
            case "plane":
                var (origin, normal) = RefPlanes.Of(view);
                var n = normal.Normalized();
                var up = Math.Abs(n.Z) > 0.999 ? new Vec3(0, 1, 0) : (Vec3.UnitZ - n * n.Z).Normalized();
                return new Plane(origin, Vec3.Cross(n, up), up);
            default:
                return null;
        }
    }

    /// <summary>n places evenly from a to b, both ends held; one stands halfway.</summary>
    public static IEnumerable<double> Spread(int n, double a, double b) =>
        n <= 1 ? [(a + b) / 2] : Enumerable.Range(0, n).Select(i => a + (b - a) * i / (n - 1));

    /// <summary>Whether bars show in the view (plans, sections and elevations do; 3D views draw their bodies), how
    /// many dots and lines an element may draw, and whether it is a plan.</summary>
    public static bool Shows(ViewContext c, out int limit, out bool plan)
    {
        limit = Limit;
        plan = c.Kind == "plan";
        return c.Kind is "plan" or "section" or "elevation" or "plane";
    }

    /// <summary>Bars in space as the view sees them: a dot where a bar crosses the cut (a plan's cut height over its
    /// storey, a section's own plane), a line where it lies along the view within its depth behind the cut.</summary>
    public static (List<Vec2> Dots, List<(Vec2 A, Vec2 B)> Ends) Project(ViewContext c, IEnumerable<IReadOnlyList<Vec3>> bars, int limit, bool plan)
    {
        var dots = new List<Vec2>();
        var ends = new List<(Vec2, Vec2)>();
        if (FrameOf(c.Model, c.Services, c.View) is not { } frame) return (dots, ends);
        var cut = plan ? c.View.NumOrNull("cutHeight") ?? 1.2 : 0;
        var depth = c.View.NumOrNull("depth") ?? (plan ? cut + 1 : 1.5);
        foreach (var bar in bars)
            for (int i = 0; i + 1 < bar.Count && dots.Count + ends.Count < limit; i++)
            {
                var (a, wa) = frame.Drop(bar[i]);
                var (b, wb) = frame.Drop(bar[i + 1]);
                var len = (bar[i + 1] - bar[i]).Length;
                if (len < 1e-9) continue;
                // A piece steep to the view is cut where it crosses; one that lies along it is seen, within the depth.
                if (Math.Abs(wb - wa) > 0.5 * len)
                {
                    if ((wa - cut) * (wb - cut) <= 0) dots.Add(a + (b - a) * ((cut - wa) / (wb - wa)));
                }
                else if (Math.Max(wa, wb) <= cut + 1e-6 && Math.Min(wa, wb) >= cut - depth) ends.Add((a, b));
            }
        return (dots, ends);
    }

    /// <summary>Draws bars into a mark: their dots filled at the bar's size (half a millimetre on paper at least), their
    /// lines at a bar's pen, in the diameter's colour where colours go by it.</summary>
    public static string Draw(ViewMark mark, ViewContext c, RebarSettings st, List<Vec2> dots, List<(Vec2 A, Vec2 B)> ends, double dia, string layer)
    {
        var color = st.ColorByDiameter ? RebarShapes.ColorOf(dia) : "#000000";
        var r = Math.Max(dia / 2, 0.5 * c.Mm);
        foreach (var d in dots) mark.Fills.Add(([ViewMark.Circle(d, r, 12)], color));
        foreach (var (a, b) in ends) mark.Line(a, b, layer, 0.35, color);
        mark.Snaps.AddRange(dots);
        return layer;
    }

    /// <summary>A bar drawn as a copy of another, in another view: it is the same bars, counted and laid once.</summary>
    public static bool IsCopy(Entity e) => e.Str("copyOf") is not null;

    /// <summary>A drawn bar laid in space: its centreline placed at its point in its view's plane at its depth, its
    /// count side by side into the view at its step, its array across the view, and its copies into the view.</summary>
    public static IEnumerable<IReadOnlyList<Vec3>> Bars(IModelView m, IServices services, Func<string, ElementGeometry?> geometry,
        Entity e, RebarSettings st, Func<IReadOnlyList<Seg>, List<Vec2>> sample, bool emitEmpty)
    {
        if (FrameOf(m, services, Views.Find(m, e.Str("viewId") ?? "")) is not { } frame) yield break;
        var spec = Rebars.SpecOf(e);
        var at = Rebars.At(e);
        var line = spec.Shape == "dot" ? [new Vec2(0, 0)] : sample(RebarShapes.Segments(spec));
        if (line.Count < (spec.Shape == "dot" ? 1 : 2))
        {
            if (emitEmpty) yield return [];
            yield break;
        }
        var (nx, dx, ny, dy) = Rebars.Array(e);
        var count = Rebars.Count(e);
        var step = e.NumOrNull("step") ?? 0.15;
        var across = Across.Of(e) ?? [0.0];
        foreach (var depth in Spread(count, -step * (count - 1) / 2, step * (count - 1) / 2))
            foreach (var off in across)
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < ny; j++)
                    {
                        var w = e.Num("depth") + depth + off;
                        var shift = at + new Vec2(i * dx, j * dy);
                        // A bar seen end on runs its length into the view, from the plane back.
                        yield return spec.Shape == "dot"
                            ? [frame.Lift(shift, w), frame.Lift(shift, w - spec["length"])]
                            : [.. line.Select(p => frame.Lift(shift + p, w))];
                    }
    }
}
