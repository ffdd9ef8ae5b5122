using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Moves and copies walls; a mirroring transform also mirrors the wall's composite.</summary>
internal sealed class WallPlacement : IElementPlacement
{
    /// <summary>
    /// Walls that carry an operation are left to another placement.
    /// </summary>
    public bool Handles(Entity e) => e.Class == "IfcWall" && e.Str("operation") == null;

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        Placement.Own(ctx, ctx.Model.Get(e.Id) ?? e, t, moving);
        // Mirroring runs after placement so the flip acts on the wall in its new position.
        if (t.Mirrored) Mirror(ctx, e.Id);
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var copyId = Placement.DeepCopy(ctx, e, t);
        if (t.Mirrored) Mirror(ctx, copyId);
        return copyId;
    }

    /// <summary>Mirror the wall's composite: flip its layers, move its sweeps to the other side and flip the
    ///   fills of the openings that void it.</summary>
    private static void Mirror(ICommandContext ctx, string wallId)
    {
        LayerSets.Flip(ctx, wallId);
        // The list is materialised first because Replace changes the model while it is enumerated.
        foreach (var f in ctx.Model.RelatedOf(wallId, "IfcRelVoidsElement").ToList())
        {
            if (f.Class == "ZensarenWallSweep")
            {
                var attrs = f.CloneAttrs();
                // A sweep without a side counts as left, so it becomes right.
                attrs["side"] = f.Str("side") == "right" ? "left" : "right";
                ctx.Replace(f.With(attrs: attrs));
            }
            else if (Openings.FillOf(ctx.Model, f.Id) is { } fill)
            {
                var attrs = fill.CloneAttrs();
                attrs["flipSide"] = !fill.Bool("flipSide");
                ctx.Replace(fill.With(attrs: attrs));
            }
        }
    }
}

public static class WallReference
{
    public static readonly string[] Lines = { "core", "coreExterior", "coreInterior", "exterior", "interior" };

    /// <summary>Interpret a reference line as a signed offset across the wall's bands: the core band, or else the
    ///   widest one, gives the core faces; the outermost bands give the exterior and interior faces.</summary>
    public static double LeftOf(IReadOnlyList<Walls.Band> bands, string reference)
    {
        if (bands.Count == 0 || reference == "core") return 0;
        // Without a core band, the widest band stands in for the core. Ties go to the first such
        // band.
        var core = bands.Any(b => b.Core) ? bands.First(b => b.Core) : bands.MaxBy(b => b.To - b.From)!;
        // The band order tells which side the wall was drawn from. If the first band starts at or
        // left of the last, exterior is the left face.
        var drawnAtLeft = bands[0].From <= bands[^1].From;
        var left = bands.Min(b => b.From);
        var right = bands.Max(b => b.To);
        return reference switch
        {
            "coreExterior" => drawnAtLeft ? core.From : core.To,
            "coreInterior" => drawnAtLeft ? core.To : core.From,
            "exterior" => drawnAtLeft ? left : right,
            "interior" => drawnAtLeft ? right : left,
            _ => throw new CommandException("A wall is drawn on its core's centre or faces, or on its exterior or interior face."),
        };
    }

    /// <summary>Set the wall off from the line it was drawn on so that the chosen reference line lies there, and
    ///   carry along the free ends of the walls that met its ends.</summary>
    public static Entity Apply(ICommandContext ctx, Entity wall, string reference)
    {
        var offset = LeftOf(Walls.Section(ctx.Model, wall), reference);
        // A zero offset ("core", or no bands) leaves the wall and its neighbours untouched.
        if (System.Math.Abs(offset) < 1e-9) return wall;

        var start = Args.PointOf(wall.Attrs["start"]);
        var end = Args.PointOf(wall.Attrs["end"]);
        var axis = (end - start).Normalized();
        // Shifts the drawn line by minus the offset along the left normal, so the chosen reference
        // line lands where the wall was drawn.
        var normal = new Vec2(-axis.Y, axis.X) * -offset;
        Vec2 drawn0 = start + normal, drawn1 = end + normal;
        // Pick radius scales with the set-off distance. A 0.2 offset gives 0.51, so an end up to
        // 1.02 away from this wall's end can still be taken.
        var pick = 2.5 * System.Math.Abs(offset) + 0.01;
        var storey = Spatial.StoreyOf(ctx.Model, wall.Id)?.Id;

        (Vec2 start, Vec2 end) NewSpan()
        {
            Vec2 s0 = drawn0, s1 = drawn1;

            var others = ctx.Model.OfClass("IfcWall").Where(w => w.Id != wall.Id && Spatial.StoreyOf(ctx.Model, w.Id)?.Id == storey
                                                                 && w.Attrs["arc"] == null).ToList();
            var moved = new HashSet<(string, string)>();
            foreach (var (target, toStart) in new[] { (s0, true), (s1, false) })
            {
                (Entity wall, string key, Vec2 to, double d)? best = null;
                foreach (var w in others)
                {
                    var p = Args.PointOf(w.Attrs["start"]); var q = Args.PointOf(w.Attrs["end"]);
                    var along = q - p;
                    // Zero-length walls and walls within about 0.05 of parallel (sine of the
                    // angle) are skipped, since their meeting point would be far off or undefined.
                    if (along.Length < 1e-9 || System.Math.Abs(Vec2.Cross(axis, along.Normalized())) < 0.05) continue;
                    // Where this wall's set-off line meets the other wall's line.
                    var meet = drawn0 + (drawn1 - drawn0) * (Vec2.Cross(p - drawn0, along) / Vec2.Cross(drawn1 - drawn0, along));
                    foreach (var (at, key) in new[] { (p, "start"), (q, "end") })
                    {
                        // A wall end is moved at most once, so both ends of this wall cannot pull
                        // the same end of another wall.
                        if (moved.Contains((w.Id, key)) || !FreeEnd(ctx.Model, w.Id, key)) continue;
                        if ((target - meet).Length >= pick) continue;               // not what this end is jointed to
                        // The other wall's end must lie near the meeting point and near this end.
                        if ((at - meet).Length >= pick || (target - at).Length >= 2 * pick) continue;
                        var d = (target - at).Length;
                        if (best is null || d < best.Value.d) best = (w, key, meet, d);
                    }
                }
                // With no candidate, this end stays on its set-off position.
                if (best is not { } j) continue;
                moved.Add((j.wall.Id, j.key));
                if (toStart) s0 = j.to;
                else s1 = j.to;
                var met = ctx.Model.Get(j.wall.Id)!;
                var metAttrs = met.CloneAttrs();
                metAttrs[j.key] = Set(j.to);
                ctx.Replace(met.With(attrs: metAttrs));
            }
            return (s0, s1);
        }

        var (newStart, newEnd) = NewSpan();
        // Pulling both ends onto neighbours can collapse the span, so a wall shorter than 1e-3 is
        // refused.
        if ((newEnd - newStart).Length < 1e-3)
            throw new CommandException("The wall is too short once set off from its line.");

        var attrs = wall.CloneAttrs();
        attrs["start"] = Set(newStart);
        attrs["end"] = Set(newEnd);
        var set = wall.With(attrs: attrs);
        ctx.Replace(set);
        return set;
    }

    private static Vec2 P(JsonNode n) => Args.PointOf(n);

    /// <summary>
    /// Rounding to 9 places keeps stored coordinates free of floating-point noise from the
    /// intersection arithmetic.
    /// </summary>
    private static JsonArray Set(Vec2 p) => new(System.Math.Round(p.X, 9), System.Math.Round(p.Y, 9));

    /// <summary>Whether the face at this wall's end is unjoined (not held by a join) — only an unjoined end is
    ///   carried along.</summary>
    private static bool FreeEnd(IModelView m, string id, string key)
        => !Joins.Of(m, id).Any(r => (string?)r.Attrs?[r.Relating == id ? "relatingConnection" : "relatedConnection"]
                                     == (key == "start" ? "ATSTART" : "ATEND"));
}
