using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// A wall's own reading: its ends, its section across (its type's layers as laid out, or one core
/// of its <c>thickness</c>), its height (its own, else its storey's), its type, and the pieces its
/// layers make past its ends, into floors and over its openings.
/// </summary>
public static partial class Walls
{
    /// <summary>The shortest wall that is built.</summary>
    public const double MinLength = 0.01;

    /// <summary>A layer carried down or up into a floor, and the floor it runs into.</summary>
    public sealed record Extension(Band Band, bool Down, Solid Solid, string? Slab);

    public static Vec2 Start(Entity e) => Args.PointOf(e.Attrs["start"]);
    public static Vec2 End(Entity e) => Args.PointOf(e.Attrs["end"]);

    public static IReadOnlyList<Band> Section(IModelView m, Entity e)
    {
        if (LayerSets.BandsOf(m, e.Id) is { Count: > 0 } bands)
            return [.. bands.Select(b => new Band(b.From, b.To, b.Material ?? "", b.Name, b.Core, b.Index, Rank: b.Core ? 100 : 50))];
        double t = e.Num("thickness", 0.2);
        return [new Band(-t / 2, t / 2, e.Str("material") ?? "", e.Name, true, 0, Rank: 100)];
    }

    public static double HeightOf(IModelView m, Entity e) =>
        e.NumOrNull("height") ?? Spatial.StoreyOf(m, e.Id)?.NumOrNull("height") ?? 3;

    public static Entity? TypeOf(IModelView m, string id) => m.RelatingOf(id, "IfcRelDefinesByType") is { Class: "IfcWallType" } t ? t : null;

    public static Openings.WallFrame Frame(Entity e, IModelView m) => Openings.FrameOf(m, e, 0);

    /// <summary>An arc wall: each layer swept along the arc between its faces, square at its ends.</summary>
    public static ElementGeometry ArcGeometry(Entity e, PathCurve curve, IModelView m, IServices? services)
    {
        var z = (Spatial.StoreyOf(m, e.Id)?.Num("elevation", 0) ?? 0) + e.Num("baseOffset", 0);
        double h = HeightOf(m, e);
        int n = Math.Max(8, (int)Math.Ceiling(curve.Sweep / (Math.PI / 48)));
        var axis = Enumerable.Range(0, n + 1).Select(k => curve.PointAt(k / (double)n)).ToList();
        Vec2 Normal(int k) => (axis[Math.Min(n, k + 1)] - axis[Math.Max(0, k - 1)]).Normalized().Perp;
        var parts = new List<GeometryPart>();
        var plan = new List<PlanItem>();
        // Its openings are cut as on a straight wall, each by its box across the arc where it stands.
        var cutters = Openings.PlacedOn(m, e.Id).SelectMany(p => Openings.OverlapCutters(m, p)).Select(c => c.Solid).ToList();
        var booleans = cutters.Count > 0 && (services?.Get<GeometryOptions>()?.CutOpenings ?? true) ? services?.Get<ISolidBooleans>() : null;
        Solid Cut(Solid s) { try { return booleans?.Difference(s, cutters, s.Tag) ?? s; } catch (InvalidOperationException) { return s; } }
        // Its plan is broken where its openings pass through it, on each face where the opening's box crosses that face.
        var gaps = Openings.PlacedOn(m, e.Id).Where(Openings.RoughRequested).OrderBy(p => p.Along).ToList();
        Vec2 On(double u, double y) => Openings.FrameOf(m, e, u).At(u, y, 0).Xy;
        double Past(Openings.Placed p, double y, int side) => Math.Clamp(p.Along + side * curve.Radius * Math.Asin(Math.Min(1, p.Width / 2 / (On(p.Along, y) - curve.Centre).Length)), 0, curve.Length);
        List<Vec2> Face(double y, double from, double to) => [On(from, y), .. Enumerable.Range(1, n - 1).Select(k => k * curve.Length / n).Where(u => u > from && u < to).Select(u => On(u, y)), On(to, y)];
        foreach (var band in Section(m, e))
        {
            if (band.To - band.From <= 1e-9 || LayerSpan(band, h) is not { } span) continue;
            var outline = axis.Select((p, k) => p + Normal(k) * band.From).Concat(axis.Select((p, k) => p + Normal(k) * band.To).Reverse()).ToList();
            if (Prism.ExtrudeFootprint(outline, z + span.Item1, span.Item2 - span.Item1, band.Name) is { } s)
                parts.Add(new GeometryPart(band.Name, Materials.ColorOf(m, band.Material), Cut(s), band.Material, $"layer:{band.Index}"));
            if (gaps.Count == 0) { plan.Add(new PlanItem("cut", true, outline)); continue; }
            var (from, fromTo) = (0.0, 0.0);
            foreach (var p in gaps.Append(null))
            {
                double to = p is null ? curve.Length : Past(p, band.From, -1), toTo = p is null ? curve.Length : Past(p, band.To, -1);
                if (to > from + 1e-9 && toTo > fromTo + 1e-9)
                    plan.Add(new PlanItem("cut", true, [.. Face(band.From, from, to), .. Enumerable.Reverse(Face(band.To, fromTo, toTo))]));
                if (p is not null) (from, fromTo) = (Math.Max(from, Past(p, band.From, 1)), Math.Max(fromTo, Past(p, band.To, 1)));
            }
        }
        return new ElementGeometry(parts, plan, [new Vec3(curve.A.X, curve.A.Y, z), new Vec3(curve.B.X, curve.B.Y, z)]);
    }

    /// <summary>The lintels over the wall's openings, as its type's rule lays them: over the core, a
    /// bearing past each side, its depth above the head.</summary>
    public static IReadOnlyList<LintelJoins.LintelPiece> LintelPieces(Entity e, IModelView m, IServices? services, IReadOnlyList<Openings.Placed> through)
    {
        var rule = TypeOf(m, e.Id) is { } t && t.Attrs["lintels"] is { } l ? LintelRule.From(l) : LintelRule.Default;
        if (rule is null || rule.Mode == "none") return [];
        var frame = Frame(e, m);
        double length = (End(e) - Start(e)).Length, height = HeightOf(m, e);
        var bands = Section(m, e);
        var core = bands.FirstOrDefault(b => b.Core);
        double y0 = core.To > core.From ? core.From : frame.YMin, y1 = core.To > core.From ? core.To : frame.YMax;
        var pieces = new List<LintelJoins.LintelPiece>();
        foreach (var p in Openings.PlacedOn(m, e.Id).Concat(through))
        {
            double a0 = Math.Max(0, p.Along - p.Width / 2 - rule.Bearing), a1 = Math.Min(length, p.Along + p.Width / 2 + rule.Bearing);
            double z0 = p.Sill + p.Height, z1 = Math.Min(height, z0 + rule.Depth);
            if (z1 - z0 <= 1e-6) continue;
            var lintel = new Lintel(rule.Mode == "downstand" ? "downstand" : "lintel", p.Opening.Id, rule.Precast, rule);
            Vec2 P(double a, double y) => frame.Start + frame.Dir * a + frame.Left * y;
            pieces.Add(new(lintel, 1, () => Prism.ExtrudeFootprint([P(a0, y0), P(a1, y0), P(a1, y1), P(a0, y1)], frame.Z + z0, z1 - z0, "lintel")));
        }
        return pieces;
    }

    /// <summary>The layers the wall's type carries down into the floor it stands on, or up into the one
    /// over it: each from the wall's base to the floor's underside, or from its top to the floor's top.</summary>
    public static IReadOnlyList<Extension> Extensions(Entity e, IModelView m, IServices? services, object? x = null)
    {
        if (TypeOf(m, e.Id) is not { } type) return [];
        var layers = LayerSets.LayersOf(m, type.Id);
        if (!layers.Any(l => l.ExtendDown == true || l.ExtendUp == true)) return [];
        var frame = Frame(e, m);
        double length = (End(e) - Start(e)).Length, height = HeightOf(m, e);
        var mid = Start(e) + (End(e) - Start(e)) * 0.5;
        var list = new List<Extension>();
        foreach (var band in Section(m, e))
        {
            if (band.Index >= layers.Count || band.To - band.From <= 1e-9) continue;
            Vec2 P(double a, double y) => frame.Start + frame.Dir * a + frame.Left * y;
            var foot = new[] { P(0, band.From), P(length, band.From), P(length, band.To), P(0, band.To) };
            foreach (var down in new[] { true, false })
            {
                if ((down ? layers[band.Index].ExtendDown : layers[band.Index].ExtendUp) != true) continue;
                double level = down ? frame.Z : frame.Z + height;
                // The floor whose top meets the wall's base (or top) over the wall's middle.
                foreach (var slab in m.OfClass("IfcSlab").Where(s => Polygon2.Contains(Slabs.Contour(s), mid)))
                {
                    var section = Slabs.Section(m, slab);
                    double top = Slabs.Top(m, slab), bottom = top + section.Min(b => b.From);
                    // Down: a floor whose top meets the wall's base; up: one whose underside meets its top.
                    if (Math.Abs((down ? top : bottom) - level) > 1e-3) continue;
                    double z0 = down ? bottom : level, z1 = down ? level : top;
                    if (z1 - z0 > 1e-6 && Prism.ExtrudeFootprint(foot, z0, z1 - z0, band.Name) is { } s) list.Add(new Extension(band, down, s, slab.Id));
                }
            }
        }
        return list;
    }

    /// <summary>The pieces the wall's layers are carried past its start and end by; only the cutting
    /// ones where asked.</summary>
    public static IReadOnlyList<LayerExtents.Piece> ExtentPieces(Entity e, IModelView m, IServices? services, bool cuttingOnly, Func<LayerExtents.Extent, bool>? which)
    {
        var extents = LayerExtents.Effective(e, m).Where(x => x.Offset > 1e-9 && x.Edge is "start" or "end" && (!cuttingOnly || x.Cuts && (which?.Invoke(x) ?? true))).ToList();
        if (extents.Count == 0 || (End(e) - Start(e)).Length < MinLength) return [];
        var frame = Frame(e, m);
        double length = (End(e) - Start(e)).Length, height = HeightOf(m, e);
        var pieces = new List<LayerExtents.Piece>();
        foreach (var band in Section(m, e))
        {
            if (band.To - band.From <= 1e-9 || LayerSpan(band, height) is not { } span) continue;
            foreach (var x in extents.Where(x => x.Layer == band.Index))
            {
                double a0 = x.Edge == "start" ? -x.Offset : length, a1 = x.Edge == "start" ? 0 : length + x.Offset;
                Vec2 P(double a, double y) => frame.Start + frame.Dir * a + frame.Left * y;
                if (Prism.ExtrudeFootprint([P(a0, band.From), P(a1, band.From), P(a1, band.To), P(a0, band.To)], frame.Z + span.Item1, span.Item2 - span.Item1, band.Name) is { } s)
                    pieces.Add(new LayerExtents.Piece(s, band.Material, band.Name, $"layer:{band.Index}", band.Core, frame.Z + span.Item1, frame.Z + span.Item2));
            }
        }
        return pieces;
    }

    /// <summary>How far the layer runs below the wall's base and above its top.</summary>
    public static (double Down, double Up) HeightExtents(IReadOnlyList<LayerExtents.Extent> extents, Band band, double height, bool underRoof) =>
        (Math.Max(0, LayerExtents.Offset(extents, band.Index, "bottom")), underRoof ? 0 : Math.Max(0, LayerExtents.Offset(extents, band.Index, "top")));

    /// <summary>The height a layer stands over: its own bottom and top within the wall's; null where it has none.</summary>
    public static (double, double)? LayerSpan(Band band, double height) => LayerSpan(band, height, 0, 0);

    public static (double, double)? LayerSpan(Band band, double built, double down, double up)
    {
        double lo = Math.Clamp(band.Z0 ?? 0, 0, built) - down, hi = Math.Clamp(band.Z1 ?? built, 0, built) + up;
        return hi - lo > 1e-9 ? (lo, hi) : null;
    }

    /// <summary>The layer's stretches in height between lo and hi, each of its material: its parts from
    /// the bottom up, the layer's own material over the rest.</summary>
    public static IEnumerable<(double, double, string, string)> HeightPieces(IModelView m, Band band, double lo, double hi)
    {
        double z = lo;
        foreach (var part in band.Parts ?? [])
        {
            double top = Math.Min(hi, z + part.Height);
            if (top - z > 1e-9) yield return (z, top, part.Material, m.Get(part.Material)?.Name ?? band.Name);
            z = top;
        }
        if (hi - z > 1e-9) yield return (z, hi, band.Material, band.Name);
    }

    /// <summary>What lies over the roof's underside above the wall: the profile's face swept across the
    /// wall's width, up to well over it.</summary>
    public static Solid? AboveRoof(List<(double X, double H)> profile, Openings.WallFrame frame, double bottom)
    {
        if (profile.Count < 2) return null;
        double top = profile.Max(p => p.H) + 100, x0 = profile[0].X - 1, x1 = profile[^1].X + 1;
        var face = new List<Vec2> { new(x0, profile[0].H) };
        face.AddRange(profile.Select(p => new Vec2(p.X, p.H)));
        face.AddRange([new(x1, profile[^1].H), new(x1, top), new(x0, top)]);
        double width = frame.YMax - frame.YMin + 0.1;
        if (Prism.ExtrudeFootprint(face, 0, width, "above-roof") is not { } local) return null;
        // Local (along, up, across) to the world, across taken back from the left face so the body keeps its turn.
        var v = local.Vertices.Select(p =>
        {
            var q = frame.Start + frame.Dir * p.X + frame.Left * (frame.YMax + 0.05 - p.Z);
            return new Vec3(q.X, q.Y, frame.Z + p.Y);
        }).ToArray();
        return new Solid(v, [.. local.Faces.Select(f => Face.Of(v, f.Outer, f.Holes))], "above-roof");
    }

    /// <summary>Which side of the cutter's line a point lies on, and how far.</summary>
    public static double Linear(Cutter c, Vec2 p) => Vec2.Cross(c.Dir, p - c.Point);

    /// <summary>Whether the other wall has a layer that holds its own against this band.</summary>
    public static bool HoldsAgainst(CornerEdges them, Band band) => them.Bands.Any(b => b.Rank >= band.Rank);
}
