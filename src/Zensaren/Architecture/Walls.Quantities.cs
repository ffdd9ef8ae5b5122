using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Reads a Wall from its own attributes (no joins, no opening pass) and derives its stratified
/// solid: a vertical core plus optional horizontal outer bands. Thickness refs resolve through
/// <see cref="Parameters.Resolve"/> in meters; elevations are wall RELATIVE (meters).
/// </summary>
public static partial class Walls
{
    public readonly record struct Band(double From, double To, string Material, string Name, bool Core = false, int Index = 0,
                                       double? Z0 = null, double? Z1 = null, IReadOnlyList<LayerPart>? Parts = null, int Rank = 50,
                                       bool ExtendDown = false, bool ExtendUp = false);

    public sealed partial record Layout(Vec2 Start, Vec2 End, Vec2 Dir, double Length, double Z, double Height,
                                        IReadOnlyList<Band> Bands, Func<Band, List<IReadOnlyList<Vec2>>> Footprints,
                                        Func<int, Band, bool, double>? BaseReach = null);

    /// <summary>The resolved header rule of a Wall — its Wall Type's "lintels" slot, else the
    /// default — resolved against the model. Null when the wall punches no header.</summary>
    public static LintelRule? LintelRuleOf(IModelView m, Entity wall)
    {
        // A Wall Type's "lintels" slot overrides the default only when present; From may still
        // yield null.
        var rule = TypeOf(m, wall.Id) is { } t && t.Attrs["lintels"] is { } l ? LintelRule.From(l) : LintelRule.Default;
        // A "none" mode means no header, the same as having no rule.
        return rule is null || rule.Mode == "none" ? null : rule.Resolve(m);
    }

    /// <summary>A component's cross-sectional width across the wall: its volume over its face area normal to the length.</summary>
    private static double SectionWidth(Solid s, double height)
    {
        var (lo, hi) = Measure.Bounds(s)!.Value;
        var span = Math.Max(hi.X - lo.X, hi.Y - lo.Y);
        // Span is the larger plan extent, taken as the run along the wall. E.g. volume 0.6 over
        // height 2 and span 1.5 gives width 0.2. Zero when span or height is not positive.
        return span > 0 && height > 0 ? Measure.Volume(s) / (height * span) : 0;
    }

    /// <summary>Plan cut height relative to the wall's base: 1.2 above its level, less the wall's base offset.</summary>
    private static double PlanCutAbove(IModelView m, Entity wall) =>
        Views.DefaultCut - wall.Num("baseOffset");
    /// <summary>Clip a profile to the slab between <c>from</c> and <c>to</c>, measured along <c>dir</c> from <c>origin</c>.</summary>
    private static List<Vec2> ClipX(IReadOnlyList<Vec2> poly, Vec2 origin, Vec2 dir, double from, double to)
    {
        // An empty or inverted slab (to no more than 1e-9 past from) yields no polygon.
        if (to - from <= 1e-9) return [];
        var list = Polygon2.ClipHalf(poly, p => Vec2.Dot(p - origin, dir) - from);
        // Fewer than three points after the first cut is no area, so the second cut is skipped.
        return list.Count < 3 ? [] : Polygon2.ClipHalf(list, p => to - Vec2.Dot(p - origin, dir));
    }

    public static IEnumerable<QuantitySet> Quantities(Entity wall, ElementGeometry? geometry, IModelView m)
    {
        // Without geometry nothing is yielded at all, not even the base quantities.
        if (geometry is null || geometry.Parts.Count == 0) yield break;
        var length = PathCurve.Of(wall).Length;
        var height = HeightOf(m, wall);
        var bands = Section(m, wall);
        // Width spans from the lowest band start to the highest band end, so any gaps between
        // bands count as width.
        var width = bands.Max(b => b.To) - bands.Min(b => b.From);
        // Parts without a key group under their name, so same-named unkeyed parts are summed
        // together.
        var volumes = geometry.Parts.GroupBy(p => p.Key ?? p.Name).ToDictionary(g => g.Key, g => g.Sum(p => Measure.Volume(p.Solid)));
        // Net volume sums all parts, lintels and zones included, since every part is grouped by
        // key or name.
        var netVolume = volumes.Values.Sum();
        // Under a roof the wall is built up to the roof's profile (see Geometry): the gross figures take its mean height.
        Vec2 axis = End(wall) - Start(wall);
        var top = PathCurve.Of(wall).IsArc ? null : WallTops.Profile(wall, new Roofs.RoofTop.WallAxis(Start(wall), axis.Normalized(), axis.Length,
            (Spatial.StoreyOf(m, wall.Id)?.Num("elevation", 0) ?? 0) + wall.Num("baseOffset", 0), height, width), m, null);
        var grossHeight = top is null ? height : top.Zip(top.Skip(1), (p, q) => (q.X - p.X) * (p.H + q.H) / 2).Sum() / axis.Length;
        yield return new QuantitySet("Qto_WallBaseQuantities", new[]
        {
            new Quantity("Length", length, "LENGTH"),
            new Quantity("Width", width, "LENGTH"),
            new Quantity("Height", height, "LENGTH"),
            new Quantity("GrossSideArea", length * grossHeight, "AREA", "Gross side area"),
            new Quantity("NetSideArea", width > 0 ? netVolume / width : 0, "AREA", "Net side area"),
            new Quantity("GrossVolume", length * grossHeight * width, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", netVolume, "VOLUME", "Net volume"),
        });
        // With no core band this is the default Band, so the zone thickness below becomes 0.
        var core = bands.FirstOrDefault(b => b.Core);
        // The wall's own composition for the per-zone split — see WallZones.Bands.
        var zones = TypeOf(m, wall.Id) is { } zt ? WallZones.Bands(WallZones.Of(zt), height) : Array.Empty<ZoneBand>();
        foreach (var zb in zones)
            if (volumes.TryGetValue("zone:" + zb.Zone.Key, out var v))
                yield return WallZones.Quantities(zb.Zone, zb.Z0, zb.Z1, length, core.To - core.From, v);

        // The structural part inside this wall, named and measured per key: a lintel takes the
        // wall's span, a downstand the l×t of its stem — one set per piece, its own Reference.
        foreach (var part in geometry.Parts.Where(p => p.Key is string k && (k.StartsWith("lintel:") || k.StartsWith("downstand:"))).GroupBy(p => p.Key[..p.Key.LastIndexOf(':')]))
        {
            var volume = part.Sum(p => Measure.Volume(p.Solid));
            var boxes = part.Select(p => Measure.Bounds(p.Solid)!.Value).ToList();
            // Depth spans the lowest to highest Z over all pieces of one member, not per piece.
            var depth = boxes.Max(b => b.High.Z) - boxes.Min(b => b.Low.Z);
            // Run length is volume over depth times the summed cross widths, so it is zero when
            // depth or volume is not positive; the 1e-9 floor keeps a zero width from dividing by
            // zero.
            var run = depth > 0 && volume > 0 ? volume / (depth * Math.Max(1e-9, part.Sum(p => SectionWidth(p.Solid, depth)))) : 0;
            yield return new QuantitySet("Qto_BeamBaseQuantities", new[]
            {
                new Quantity("Length", run, "LENGTH"),
                new Quantity("CrossSectionArea", run > 0 ? volume / run : 0, "AREA", "Cross section"),
                new Quantity("NetVolume", volume, "VOLUME", "Net volume"),
            }, part.Key, part.First().Name, part.First().Material);
        }

        foreach (var band in bands)
        {
            // With zones present the core's volume was already reported per zone, so skipping it
            // avoids counting it twice.
            if (band.Core && zones.Count > 0) continue; // composed as "zone:*" above
            if (!volumes.TryGetValue($"layer:{band.Index}", out var bandVolume)) continue;
            var thickness = band.To - band.From;
            // The band's area splits across the materials it is built of.
            var byMaterial = geometry.Parts.Where(p => p.Key == $"layer:{band.Index}").GroupBy(p => p.Material).ToList();
            foreach (var piece in byMaterial)
            {
                // A single material takes the whole layer volume as grouped by key; several
                // materials each measure their own solids so the split follows the pieces.
                var pv = byMaterial.Count == 1 ? bandVolume : piece.Sum(p => Measure.Volume(p.Solid));
                yield return new QuantitySet("Zensaren_WallLayerQuantities", new[]
                {
                    new Quantity("Width", thickness, "LENGTH"),
                    new Quantity("NetSideArea", thickness > 0 ? pv / thickness : 0, "AREA", "Net side area"),
                    new Quantity("NetVolume", pv, "VOLUME", "Net volume"),
                }, byMaterial.Count == 1 ? $"layer:{band.Index}" : $"layer:{band.Index}:{piece.Key}", byMaterial.Count == 1 ? band.Name : piece.First().Name, piece.Key ?? band.Material);
            }
        }

        // The zero-thickness layers: area only, no volume, so the Volume schedule doesn't count them twice.
        foreach (var qto in ZeroLayerQuantities(m, bands, volumes, height))
            yield return qto;
    }
    /// <summary>
    /// One Qto set per zero-thickness layer (split by material where it holds several): its side
    /// area is the share, over its own height span, of the side area of the nearest band with
    /// thickness on the way towards the core. Width and volume are zero.
    /// </summary>
    private static IEnumerable<QuantitySet> ZeroLayerQuantities(IModelView m, IReadOnlyList<Band> bands, Dictionary<string, double> volumes, double height)
    {
        var core = bands.ToList().FindIndex(b => b.Core);
        // Without a core there is no direction to search, so no zero-thickness layer is
        // quantified.
        if (core < 0) yield break;
        for (var i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            // Only bands of at most 1e-9 thickness reach the area-only pass; the core never does.
            if (band.Core || band.To - band.From > 1e-9) continue;
            // The nearest band with thickness, stepping towards the core, and its volume: its own
            // layer part, else the sum of the zones when it is the core.
            var di = i < core ? 1 : -1;
            // Stays -1 when no band with thickness lies between this band and the edge of the
            // list, and the band is then skipped.
            var d = -1;
            for (int k = i + di; k >= 0 && k < bands.Count; k += di)
                if (bands[k].To - bands[k].From > 1e-9) { d = k; break; }
            if (d < 0) continue;
            var neighbour = bands[d];
            // A layer part wins; only a core with no layer part falls back to the summed "zone:*"
            // volumes, since the core is then quantified per zone.
            var volume = volumes.TryGetValue($"layer:{neighbour.Index}", out var wholeVolume) ? wholeVolume
                : neighbour.Core ? volumes.Where(kv => kv.Key.StartsWith("zone:", StringComparison.Ordinal)).Sum(kv => kv.Value) : 0;
            if (volume <= 0) continue;
            if (LayerSpan(neighbour, height) is not { } span) continue;
            var (lo, hi) = span;
            // Side area of the neighbour is its volume over its thickness; thickness is known to
            // exceed 1e-9 here, so the division is bounded.
            var sideArea = volume / (neighbour.To - neighbour.From);
            // The zero band's own Z0/Z1, clamped to the wall and to the neighbour's span.
            var z0 = Math.Max(Math.Clamp(band.Z0 ?? 0, 0, height), lo); // no Z0: from the neighbour's low edge
            var z1 = Math.Min(Math.Clamp(band.Z1 ?? height, 0, height), hi); // no Z1: up to the neighbour's high edge

            if (z1 - z0 <= 1e-6)
                continue; // degenerate intersection: nothing left of this zero-volume face
            // The pieces along its height, grouped by material.
            var pieces = HeightPieces(m, band, z0, z1).GroupBy(p => p.Item3).ToList();
            foreach (var piece in pieces)
            {
                // The area is prorated by height: the neighbour's side area times the piece's
                // summed height over the neighbour's span. E.g. 3.0 m² over a 0..3 span with a 1 m
                // piece gives 1.0 m².
                var pieceArea = sideArea * piece.Sum(p => p.Item2 - p.Item1) / (hi - lo);
                yield return new QuantitySet("Zensaren_WallLayerQuantities", new[]
                {
                    new Quantity("Width", 0, "LENGTH"),
                    new Quantity("NetSideArea", pieceArea, "AREA", "Net side area"),
                    new Quantity("NetVolume", 0, "VOLUME", "Net volume"),
                }, pieces.Count == 1 ? $"layer:{band.Index}" : $"layer:{band.Index}:{piece.Key}", pieces.Count == 1 ? band.Name : piece.First().Item4, piece.Key ?? band.Material);
            }
        }
    }

    /// <summary>Signed side of a point against a cutter's line.</summary>
    private static double SideOf(Cutter c, Vec2 q) => Vec2.Cross(c.Dir, q - c.Point);

    /// <summary>Linear interpolation of the second value between two (u, value) points; the first point's value where they coincide in u.</summary>
    internal static double Interpolate((double U, double V) a, (double U, double V) b, double u) =>
        Math.Abs(b.U - a.U) < 1e-9 ? a.V : a.V + (b.V - a.V) * (u - a.U) / (b.U - a.U);
}
