using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The engine's <c>split {id, at}</c>: an element is cut at a point into two pieces through the
/// service that handles its line; the first piece keeps the element's id, and every split follower
/// takes what the element hosted.</summary>
public static class PolylineEdits
{
    /// <summary>A polyline of straight segments, measured by station from its start.</summary>
    public sealed record Line(List<Vec2> Points, double[]? Bulges)
    {
        public double Length => Enumerable.Range(1, Math.Max(0, Points.Count - 1)).Sum(i => (Points[i] - Points[i - 1]).Length);

        /// <summary>The point at a station, clamped to the line.</summary>
        public Vec2 At(double station)
        {
            if (Points.Count == 0) return default;
            double s = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                double l = (Points[i] - Points[i - 1]).Length;
                if (station <= s + l && l > 0) return Points[i - 1] + (Points[i] - Points[i - 1]) * (Math.Max(0, station - s) / l);
                s += l;
            }
            return Points[^1];
        }

        /// <summary>The station of the point of the line nearest to <paramref name="p"/>.</summary>
        public (double Station, double Distance) Nearest(Vec2 p)
        {
            (double station, double distance) best = (0, double.PositiveInfinity);
            double s = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                Vec2 a = Points[i - 1], d = Points[i] - a;
                double l = d.Length;
                double t = l < 1e-12 ? 0 : Math.Clamp(Vec2.Dot(p - a, d) / (l * l), 0, 1);
                double dist = (a + d * t - p).Length;
                if (dist < best.distance) best = (s + t * l, dist);
                s += l;
            }
            return best;
        }

        /// <summary>The points from one station to another.</summary>
        public List<Vec2> Slice(double s0, double s1)
        {
            var pts = new List<Vec2> { At(s0) };
            double s = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                s += (Points[i] - Points[i - 1]).Length;
                if (s > s0 + 1e-9 && s < s1 - 1e-9) pts.Add(Points[i]);
            }
            pts.Add(At(s1));
            return pts;
        }
    }

    public static JsonNode Split(ICommandContext ctx, JsonObject a)
    {
        var e = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element? (id)");
        var at = Args.TryPoint(a["at"]) ?? throw new CommandException("Where is it split? (at [x, y])");
        var pieces = ctx.Services.All<IPolylinePieces>().FirstOrDefault(x => x.Handles(e))
            ?? throw new CommandException($"„{e.Name}” ({e.Class}) is not split here.");
        var (pts, bulges) = pieces.Line(e);
        var line = new Line(pts, bulges);
        var (station, distance) = line.Nearest(at);
        if (distance > 0.5) throw new CommandException($"The point is not on „{e.Name}”.");
        if (station < 1e-6 || station > line.Length - 1e-6) throw new CommandException("A split point lies between the ends.");

        var firstAttrs = e.CloneAttrs();
        pieces.Piece(ctx.Model, e, firstAttrs, new PolySlice(line.Slice(0, station)), false, true);
        var secondAttrs = e.CloneAttrs();
        pieces.Piece(ctx.Model, e, secondAttrs, new PolySlice(line.Slice(station, line.Length)), true, false);
        ctx.Replace(e.With(attrs: firstAttrs));
        var second = new Entity(ctx.NewId(), e.Class, e.Name + " (2)", secondAttrs, e.PredefinedType);
        ctx.Add(second);
        if (Spatial.StoreyOf(ctx.Model, e.Id) is { } storey && storey.Id != e.Id) Spatial.Contain(ctx, storey.Id, second.Id);
        List<PathPiece> parts = [new(e.Id, 0, station), new(second.Id, station, line.Length)];
        pieces.Rehost(ctx, e, parts, a);
        foreach (var follower in ctx.Services.All<ISplitFollower>()) follower.Parts(ctx, e, parts);
        return new JsonObject { ["ids"] = new JsonArray(e.Id, second.Id) };
    }
}
