using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>A run material: the services it may carry and the other names it is known by.</summary>
public sealed record RunMaterial(string Id, string Label, string[] Services, string[]? Aliases = null);

public static class RunMaterials
{
    public static readonly IReadOnlyList<RunMaterial> All = new[]
    {
        new RunMaterial("steel", "Black steel", new[] { "heating", "gas", "fuelOil", "fireWater" }, new[] { "Steel" }),
        new RunMaterial("copper", "Copper", new[] { "heating", "coldWater", "hotWater", "gas", "fuelOil" }),
        new RunMaterial("pex-al-pex", "PEX-AL-PEX multilayer", new[] { "heating", "coldWater", "hotWater", "gas" }, new[] { "PEX", "Pexal" }),
        new RunMaterial("pe", "PE 100 (buried)", new[] { "gas", "coldWater" }, new[] { "PE", "Polyethylene" }),
        new RunMaterial("pp-r", "PP-R", new[] { "coldWater", "hotWater" }),
        new RunMaterial("pvc", "PVC drainage", new[] { "drainage" }, new[] { "PVC" }),
        new RunMaterial("pp-drain", "PP drainage", new[] { "drainage" }),
        new RunMaterial("galvanised", "Galvanised steel duct", new[] { "supplyAir", "extractAir" }, new[] { "Galvanised steel" }),
        new RunMaterial("flex-duct", "Flexible duct", new[] { "supplyAir", "extractAir" }),
        new RunMaterial("cable", "Cable in conduit", new[] { "electrical" }, new[] { "Copper" }),
        new RunMaterial("fire-cable", "Fire-resistant cable", new[] { "fireAlarm" }, new[] { "Fire cable" }),
        new RunMaterial("galvanised-pipe", "Galvanised steel pipe", new[] { "fireWater", "coldWater" }, new[] { "Galvanised pipe" }),
    };

    /// <summary>
    /// Id or alias, case-insensitive; the first entry in list order wins, so "Copper" resolves to
    /// copper, not to cable, which lists it as an alias.
    /// </summary>
    public static RunMaterial? Get(string? id) => id is null ? null : All.FirstOrDefault(x =>
        string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)
        || (x.Aliases?.Any(a => string.Equals(a, id, StringComparison.OrdinalIgnoreCase)) ?? false));

    public static RunMaterial Of(string service, string? id)
        => Get(id) is { } m && m.Services.Contains(service) ? m : All.First(x => x.Services.Contains(service));

    public static IEnumerable<RunMaterial> For(string service) => All.Where(x => x.Services.Contains(service));
}

/// <summary>Lets a run be split or trimmed as an open polyline.</summary>
public sealed class RunPieces : Zensaren.Platform.IPolylinePieces
{
    public bool Handles(Entity e) => Runs.IsRun(e);

    public (List<Vec2> Points, double[] Bulges) Line(Entity e)
    {
        var p = Runs.Points(e);
        // Runs are straight between points, so there is one zero bulge per segment; fewer than two
        // points give an empty array.
        return (p, new double[System.Math.Max(0, p.Count - 1)]);
    }

    /// <summary>A piece gets its slice of the points and the run's levels remapped onto it; the levels are dropped where they can't be remapped.</summary>
    public void Piece(IModelView m, Entity e, JsonObject attrs, PolySlice slice, bool newStart, bool newEnd)
    {
        attrs["points"] = Runs.J(slice.Points);
        if (Runs.LevelsOf(e) is { } levels
            && Runs.RemapLevels(Runs.Points(e), levels, slice.Points, Runs.SettingOf(m, e).Elevation) is { } rl)
            attrs["levels"] = rl;
        else
            attrs.Remove("levels");
    }

    /// <summary>Moves branches and end connections onto the pieces; a split into two gets a coupling at the break, unless the run is a pair or coupling:false is given.</summary>
    public void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces, JsonObject args)
    {
        var m = ctx.Model;
        // the join point is taken from the run as it was, so the coupling goes in at the old join.
        var oldLength = Pipes.Length(Runs.Points(e));
        var setting = Runs.SettingOf(m, e);
        bool splits = pieces.Count == 2;
        Vec3? joinAt = splits ? On(Runs.Centreline(m, e, setting, out _), new PolylineEdits.Line(Runs.Points(e), null).At(pieces[0].S1)) : null;

        // branches are re-pointed at the same station on the piece that holds them; one on the part cut away stops the command.
        foreach (var branch in m.RelationsOf(e.Id, "IfcRelConnectsPorts")
                     .Where(r => r.Related.Contains(e.Id) && r.Relating != e.Id).ToList())
        {
            // A branch with no station counts as sitting at the start of the run.
            double st = Json.Number(branch.Attrs?["station"]) ?? 0;
            // The 1e-6 tolerance lets a station just past either end still find a piece.
            var to = pieces.FirstOrDefault(p => st >= p.S0 - 1e-6 && st <= p.S1 + 1e-6);     // at the boundary itself ⇒ the earlier part
            if (to is null)
                throw new CommandException($"„{m.Get(branch.Relating)?.Name}” branches off „{e.Name}” on the part cut away: disconnect it first, or keep that part.");
            var attrs = (branch.Attrs?.DeepClone() as JsonObject) ?? new JsonObject();
            // The tolerance can put st slightly below S0, so the station is clamped at 0 before
            // rounding.
            attrs["station"] = System.Math.Round(System.Math.Max(0, st - to.S0), 9);
            ctx.ReplaceRelation(branch with
            {
                Related = branch.Related.Select(x => x == e.Id ? to.Id : x).ToList(),
                Attrs = attrs,
            });
        }

        if (splits)
        {
            // The start connection stays on the first piece, which keeps the run's start.
            var end = Runs.Connection(m, e.Id, "end");                // the end connection moves to the second piece
            if (end is not null)
                ctx.ReplaceRelation(end with { Relating = pieces[1].Id });
        }
        else
        {
            // A trim only disconnects an end that was actually cut; an end within 1e-9 of the old
            // station stays connected.
            if (System.Math.Abs(pieces[0].S0) > 1e-9) Runs.Disconnect(ctx, e, "start");
            if (System.Math.Abs(pieces[0].S1 - oldLength) > 1e-9) Runs.Disconnect(ctx, e, "end");
        }

        // the coupling carries the service across the new break; a pair setting or a declared coupling:false leaves it out.
        if (!splits || setting.Pair || (args["coupling"] is JsonValue cv && cv.TryGetValue<bool>(out var want) && !want)) return;

        var sys = Runs.SystemOf(ctx.Model, e);
        // Without a system or a storey the split stands, but no coupling is placed.
        if (sys is null || Spatial.StoreyOf(ctx.Model, e.Id) is not { } storey) return;
        var pts = Runs.Points(ctx.Model.Get(pieces[0].Id));
        // The first piece needs at least two points; its last segment gives the coupling's
        // direction.
        var last = pts[^2];
        var tail = pts[^1] - last;
        var coupling = Roles.Require("coupling");
        // joinAt is set whenever splits is true, and the return above leaves only that case.
        var join = joinAt!.Value;
        double sysElev = Spatial.Elevation(ctx.Model, e);
        var fitting = Nodes.Place(ctx, sys, coupling, storey.Id, new JsonObject
        {
            ["x"] = System.Math.Round(join.X, 9), ["y"] = System.Math.Round(join.Y, 9),
            ["rotation"] = System.Math.Round(System.Math.Atan2(tail.Y, tail.X) * 180 / System.Math.PI, 6),
            // the coupling centre sits on the old join, measured from the system elevation.
            ["elevation"] = System.Math.Round(join.Z - sysElev - coupling.Ports[0].At.Z, 9),
        });
        Runs.Connect(ctx, ctx.Model.Get(pieces[0].Id), "end", fitting, "in");
        Runs.Connect(ctx, ctx.Model.Get(pieces[1].Id), "start", ctx.Model.Get(fitting.Id), "out");
    }

    /// <summary>The point of the line nearest to <paramref name="p"/> in plan, with its height interpolated along that segment.</summary>
    private static Vec3 On(IReadOnlyList<Vec3> line, Vec2 p)
    {
        // With no segment the result is p at the first point's height, or at 0 for an empty line.
        var best = (d: double.MaxValue, p: new Vec3(p.X, p.Y, line.Count > 0 ? line[0].Z : 0));
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var a = line[i]; var b = line[i + 1];
            var d = b.Xy - a.Xy;
            double L2 = Vec2.Dot(d, d);
            // A zero-length segment in plan projects to its first point, not a division by zero.
            double f = L2 < 1e-12 ? 0 : System.Math.Clamp(Vec2.Dot(p - a.Xy, d) / L2, 0, 1);
            var q = a.Xy + d * f;
            // A later segment must be closer by more than 1e-9, so on a tie the earlier one is
            // kept.
            if ((q - p).Length < best.d - 1e-9) best = ((q - p).Length, new Vec3(q.X, q.Y, a.Z + (b.Z - a.Z) * f));
        }
        return best.p;
    }
}
