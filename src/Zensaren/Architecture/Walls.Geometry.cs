/*
 * Builds the solids and plan cut of a straight wall. It resolves the end joins, which move the
 * start and end points, and reads the layer bands, height and roof profile. It then gathers the
 * opening cutters and lintel boxes, and extrudes each band piece by zone or by height piece,
 * cutting openings out of each. The parts are then trimmed to the roof, ordered by cut priority,
 * and joined with the wall's extensions, extent pieces, lintels and linings. One problems list
 * collects every message; it is returned as diagnostics, or as null when empty.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Drawing.Views;

namespace Zensaren.Architecture;

/// <summary>
/// A wall's layered solids, its lintels and opening linings, and its plan cut.
/// </summary>
public static partial class Walls
{
    /// <summary>
    /// With services null there are no join ends, no corner setbacks and no boolean library, so
    /// openings stay uncut and no lintel parts are added.
    /// </summary>
    public static ElementGeometry Geometry(Entity wall, IModelView m, IServices? services = null)
    {
        var start = Start(wall);
        var end = End(wall);
        // The check uses the untrimmed axis, and a wall that fails it returns no plan at all.
        if ((end - start).Length < MinLength)
            return new ElementGeometry([], Diagnostics: ["The wall has no length."]);
        // Arc walls take their own path, so everything below assumes a straight axis.
        if (PathCurve.Of(wall).IsArc) return ArcGeometry(wall, PathCurve.Of(wall), m, services);
        var problems = new List<string>();
        if (WallTop.Problem(m, wall) is { } roofProblem) problems.Add(roofProblem);
        var pathElements = services?.Get<IPathElements>();
        // Without path elements, a two-slot array of nulls stands for no join at either end.
        var ends = Joins.WithOwnEnds(pathElements is null ? new (Vec2, EndCut)?[2]
                                                          : Joins.EndsOf(m, wall, pathElements, problems),
                                     wall, Frame(wall, m));
        // A resolved join replaces the end point, so start and end are trimmed from here on.
        // Start(wall) and End(wall) remain the axis points used for roof and opening rebasing.
        if (ends[0] is { } s) start = s.End;
        if (ends[1] is { } e) end = e.End;
        // An end with no join gets a square cut.
        var startCut = ends[0]?.Cut ?? EndCut.Square;
        var endCut = ends[1]?.Cut ?? EndCut.Square;
        var along = end - start;
        var length = along.Length;
        var dir = along.Normalized();
        var left = dir.Perp;
        // Base height is the storey elevation plus the wall's base offset: a storey at 3.0 with an
        // offset of 0.2 gives 3.2, and a wall with no storey gets just its offset.
        var z = (Spatial.StoreyOf(m, wall.Id)?.Num("elevation", 0) ?? 0) + wall.Num("baseOffset", 0);
        var height = HeightOf(m, wall);
        var bands = Section(m, wall);
        var yMin = bands.Min(b => b.From);
        var yMax = bands.Max(b => b.To);
        var cutOrder = services?.Get<ICutters>();
        // A cutter's level counts only when its Reached flag is set; otherwise the layer is
        // treated as having no level.
        int? CutLevels(Entity l)
        {
            var c = cutOrder?.Level(l);
            return c is { Reached: true } ? c.Value.Level : null;
        }

        // Two null slots make Setback return 0 at both ends.
        var corners = pathElements is null ? new Func<Band, (double, double)>[2]
                                           : LayerCorners(m, wall, pathElements, start, dir, length, bands, CutLevels);
        // Without path elements, no band has crossings, so Pieces gets an empty list.
        var crossings = pathElements is null ? (Func<Band, List<(Cutter, Cutter)>>)(_ => [])
                                             : LayerCrossings(m, wall, pathElements, start, dir, bands, CutLevels);
        var extents = LayerExtents.Effective(wall, m);
        var wallType = TypeOf(m, wall.Id);
        IReadOnlyList<ZoneBand> zones = wallType is null ? [] : WallZones.Bands(WallZones.Of(wallType), height);
        var parts = new List<GeometryPart>();
        var plan = new List<PlanItem>();
        // A roof over this wall gives its top profile; a wall under no roof
        // keeps its own height.
        var axisEnd = End(wall); var axisLength = (axisEnd - Start(wall)).Length;
        var axisDir = (axisEnd - Start(wall)).Normalized();
        var roofTop = WallTops.Profile(wall, new Roofs.RoofTop.WallAxis(Start(wall), axisDir, axisLength, z, height,
                                                                        yMax - yMin), m, services);
        // Built height is the larger of the wall's height and the roof profile's peak: height 2.8
        // under a peak of 4.1 gives 4.1, which later adds a gable block.
        var built = roofTop is null ? height : Math.Max(height, roofTop.Max(p => p.H));
        var placed = Openings.PlacedOn(m, wall.Id);
        var frame = new Openings.WallFrame(start, dir, left, z, yMin, yMax);
        var cutters = placed.SelectMany(c => Openings.OverlapCutters(m, c))
            .Select(c => (c.Opening, c.Solid)).ToList();
        // Openings the wall takes from outside it rebase on the wall's own
        // start point (not the junction-trimmed one).
        var through = ThroughOpenings.Into(m, wall).Select(x => x.Item1).ToList();
        foreach (var peer in through)
        {
            // Through openings measure Along from the wall's own start. If the trimmed start lies
            // 0.3 ahead of it, an Along of 2.0 becomes 1.7.
            var shifted = peer with { Along = peer.Along - Vec2.Dot(start - Start(wall), dir) };
            if (Openings.Cutter(frame, shifted) is { } cutter) cutters.Add((peer, cutter));
        }
        // The option defaults to true when absent; turning it off clears the cutters, which also
        // avoids the missing-library problem.
        if (!(services?.Get<GeometryOptions>()?.CutOpenings ?? true)) cutters.Clear();
        var booleans = services?.Get<ISolidBooleans>();
        if (cutters.Count > 0 && booleans is null) problems.Add(
            "Openings need the boolean library (manifold), missing here: the wall is drawn uncut.");
        // The same offset rebases rough-opening gaps and linings into the trimmed frame.
        var shift = Vec2.Dot(start - Start(wall), dir);
        var lintelBoxes = new List<(Lintel, int, Solid)>();
        foreach (var item in LintelJoins.Resolve(wall, LintelPieces(wall, m, services, through), m, services,
                                                 out _))
        {
            var box = item.Piece.Box();
            if (box is null) continue;
            if (item.CutBy.Count > 0 && booleans is not null)
                try
                {
                    // A null result keeps the uncut box; a failed cut records a problem but still
                    // keeps the box.
                    box = booleans.Difference(box, item.CutBy, box.Tag) ?? box;
                }
                catch (InvalidOperationException ex)
                {
                    problems.Add($"A lintel could not be cut at its corner ({ex.Message}).");
                }
            // Boxes whose volume is 1e-9 or less are dropped.
            if (Measure.Volume(box) > 1e-9) lintelBoxes.Add((item.Piece.Lintel, item.Piece.Piece, box));
        }

        var bounds = LayerSets.BandsOf(m, wall.Id);
        // Gaps are the along-axis ranges of rough-requested openings, shifted into the trimmed
        // frame and sorted by start, so the plan loop can walk them in order.
        var gaps = placed.Concat(through)
            .Where(Openings.RoughRequested).Select(Openings.Band).Select(g => (g.Item1 - shift, g.Item2 - shift))
            .OrderBy(g => g.Item1).ToList();

        // A point on the wall, along its axis and across it.
        Vec2 At(double alongAxis, double across) => start + dir * alongAxis + left * across;
        // How far a band's end sets back at a corner, at its bottom or top edge.
        double Setback(int side, Band b, bool atFrom) =>
            corners[side] is { } corner ? (atFrom ? corner(b).Item1 : corner(b).Item2) : 0;
        // A part with the wall's openings cut out of it.
        GeometryPart CutOpenings(GeometryPart part, double lo, double hi, bool core)
        {
            if (booleans is null || cutters.Count == 0) return part;
            try
            {
                return booleans.Difference(part.Solid, cutters.Select(c => c.Solid).ToList(), part.Solid.Tag) is { } cut
                    ? part with { Solid = cut }
                    : part;
            }
            catch (InvalidOperationException)
            {
                return part;
            }
        }

        foreach (var band in bands)
        {
            // Bands of zero or negative thickness are skipped.
            if (band.To - band.From <= 1e-9) continue;
            // This is the footprint between the corner setbacks, running from the band's From
            // offset to its To offset across the wall.
            var unextended = new[] { At(-Setback(0, band, true), band.From), At(length + Setback(1, band, true), band.From),
                                     At(length + Setback(1, band, false), band.To), At(-Setback(0, band, false), band.To) };
            // Negative layer extents are clamped to zero; if both ends are zero, the extended
            // outline is the same as the unextended one.
            var ex0 = Math.Max(0, LayerExtents.Offset(extents, band.Index, "start"));
            var ex1 = Math.Max(0, LayerExtents.Offset(extents, band.Index, "end"));
            var outline = ex0 + ex1 <= 1e-9
                ? unextended
                : new[] { At(-Setback(0, band, true) - ex0, band.From), At(length + Setback(1, band, true) + ex1, band.From),
                          At(length + Setback(1, band, false) + ex1, band.To), At(-Setback(0, band, false) - ex0, band.To) };
            var arcCutters = crossings(band);
            // Solids are extruded from the unextended pieces. The plan uses the extended piece at
            // the same index only when both splits give the same count.
            var wallPieces = Pieces(outline, arcCutters, start, dir, length);
            var cutPieces = Pieces(unextended, arcCutters, start, dir, length);
            for (var w = 0; w < cutPieces.Count; w++)
            {
                var cutPath = cutPieces[w];
                var sidePath = wallPieces.Count == cutPieces.Count ? wallPieces[w] : cutPath;
                var (down, up) = HeightExtents(extents, band, height, roofTop is not null);
                // A core band with zones gets one prism per zone. The first zone reaches down by
                // `down`, and the last reaches up by `up` only when no roof raises the wall.
                if (band.Core && zones.Count > 0)
                {
                    foreach (var zoneBand in zones)
                    {
                        var box0 = zoneBand.Z0 - (ReferenceEquals(zoneBand, zones[0]) ? down : 0);
                        var box1 = zoneBand.Z1 + (ReferenceEquals(zoneBand, zones[^1]) && built <= height + 1e-9 ? up : 0);
                        // Zone boxes 1e-6 thick or thinner are skipped.
                        if (box1 - box0 <= 1e-6) continue;
                        var part = Prism.ExtrudeFootprint(cutPath, z + box0, box1 - box0, zoneBand.Zone.Name);
                        if (part is not null) parts.Add(CutOpenings(new GeometryPart(
                            zoneBand.Zone.Name, Materials.ColorOf(m, zoneBand.Zone.Material), part,
                            zoneBand.Zone.Material, $"zone:{zoneBand.Zone.Key}"), box0, box1, true));
                    }

                    // The gable block runs from the wall's height to built plus up, in the last
                    // masonry zone or else the last zone; the roof trim later cuts it to the
                    // profile.
                    if (built > height + 1e-9)
                    {
                        var gzone = (zones.LastOrDefault(zb => zb.Zone.Role == "masonry") ?? zones[^1]).Zone;
                        var gable = Prism.ExtrudeFootprint(cutPath, z + height, built + up - height, "gable");
                        if (gable is not null) parts.Add(CutOpenings(new GeometryPart($"Gable ({gzone.Name})",
                            Materials.ColorOf(m, gzone.Material), gable, gzone.Material, "zone:gable"),
                            height, built + up, true));
                    }
                }
                else if (LayerSpan(band, built, down, up) is { } span)
                {
                    var (bottom, top) = span;
                    foreach (var (lo, hi, mat, name) in HeightPieces(m, band, bottom, top))
                    {
                        var part = Prism.ExtrudeFootprint(cutPath, z + lo, hi - lo, name);
                        if (part is not null) parts.Add(CutOpenings(new GeometryPart(name, Materials.ColorOf(m, mat), part,
                            mat, $"layer:{band.Index}"), lo, hi, band.Core));
                    }
                }

                // The plan cut follows the extended piece, broken where the
                // openings pass through it.
                var pMinX = sidePath.Min(p => Vec2.Dot(p - start, dir)); var pMaxX = sidePath.Max(p => Vec2.Dot(p - start, dir));
                var cutFrom = pMinX;
                // The appended zero-width gap closes the last stretch. A piece spanning 0–5 with a
                // gap at 1.2–2.1 yields clips 0–1.2 and 2.1–5.
                foreach (var (gapFrom, gapTo) in gaps.Append((pMaxX, pMaxX)))
                {
                    var clip = ClipX(sidePath, start, dir, cutFrom, gapFrom);
                    // A clip with fewer than three points has no area and is skipped.
                    if (clip.Count >= 3)
                        plan.Add(new PlanItem("cut", true, clip, SurfaceLayer: bounds is not null && band.Index < bounds.Count ? LayerSets.SubOf(m, bounds[band.Index]) : null));
                    // Max keeps cutFrom from moving backwards when gaps overlap.
                    cutFrom = Math.Max(cutFrom, gapTo);
                }
            }
        }

        // A roof gable: the parts are cut to the roof's profile.
        if (roofTop is not null)
        {
            if (booleans is null) problems.Add("The roof needs the boolean library (manifold), missing here: the wall keeps its height.");
            else
            {
                // Above-roof solids are cached by each part's bottom height, so parts that share a
                // bottom reuse one solid.
                var aboveBy = new Dictionary<double, Solid>();
                parts = parts.Select(p =>
                {
                    if (Measure.Bounds(p.Solid) is not { } pb) return p;
                    var bottom = pb.Low.Z;
                    if (!aboveBy.TryGetValue(bottom, out var above))
                    {
                        // The profile is measured from the wall's own start, not the trimmed one.
                        above = AboveRoof(roofTop, frame with { Start = Start(wall) }, bottom);
                        if (above is null) return p;
                        aboveBy[bottom] = above;
                    }
                    try
                    {
                        var below = booleans.Difference(p.Solid, [above], p.Solid.Tag);
                        // Parts lying wholly above the roof become null and are filtered out by
                        // OfType.
                        if (below is null || Measure.Volume(below) <= 1e-9) return null;
                        // The reference check keeps the original record when the library hands
                        // back the same solid.
                        return below == p.Solid ? p : p with { Solid = below };
                    }
                    catch (InvalidOperationException) { return p; }
                }).OfType<GeometryPart>().ToList();
            }
        }

        // Cut priorities run after the roof trim, on the trimmed parts.
        parts = CutPriorities.Apply(wall, m, services, parts, problems);
        // The wall's extensions join the part they meet, or stand on their own.
        foreach (var ext in Extensions(wall, m, services, null))
        {
            var band = ext.Band;
            GeometryPart piece;
            // Core extensions take the first zone's material going down and the last zone's going
            // up. Other bands take their own material, or the first part's material for a downward
            // extension.
            if (band.Core && zones.Count > 0)
            {
                var zone = (ext.Down ? zones[0] : zones[^1]).Zone;
                piece = new GeometryPart(zone.Name, Materials.ColorOf(m, zone.Material), ext.Solid,
                    zone.Material, $"zone:{zone.Key}");
            }
            else
                piece = new GeometryPart(band.Name, Materials.ColorOf(m, ext.Down
                    ? band.Parts?.Count > 0 ? band.Parts[0].Material : band.Material
                    : band.Material), ext.Solid, ext.Down
                    ? band.Parts?.Count > 0 ? band.Parts[0].Material : band.Material
                    : band.Material, $"layer:{band.Index}");
            var box = Measure.Bounds(ext.Solid)!.Value;
            // A part matches when its key and material agree, its plan box overlaps the extension
            // beyond 1e-6, and it touches in height. A downward extension's top must meet the
            // part's bottom; an upward extension's bottom must meet the part's top.
            var matching = parts.FindIndex(p => p.Key == piece.Key && p.Material == piece.Material &&
                Measure.Bounds(p.Solid) is { } pb && pb.Low.X < box.High.X - 1e-6 &&
                pb.High.X > box.Low.X + 1e-6 && pb.Low.Y < box.High.Y - 1e-6 &&
                pb.High.Y > box.Low.Y + 1e-6 && (ext.Down
                    ? Math.Abs(pb.Low.Z - box.High.Z) < 1e-6
                    : Math.Abs(pb.High.Z - box.Low.Z) < 1e-6));
            Solid? joined = null;
            // With no match, no library, or a failed union, the extension is added as a separate
            // part.
            if (matching >= 0 && booleans is not null)
                try
                {
                    joined = booleans.Union([parts[matching].Solid, ext.Solid], parts[matching].Solid.Tag);
                }
                catch (InvalidOperationException) { }
            if (joined is not null) parts[matching] = parts[matching] with { Solid = joined };
            else parts.Add(piece);
        }

        // Extent piece heights are converted to be relative to the wall's base before the opening
        // cut.
        foreach (var p in ExtentPieces(wall, m, services, false, null))
            LayerExtents.AddJoined(parts, CutOpenings(
                new GeometryPart(p.Name, Materials.ColorOf(m, p.Material), p.Solid, p.Material, p.Key),
                p.Z0 - z, p.Z1 - z, p.Core), booleans);
        if (booleans is not null)
        {
            // A downstand lintel takes the ring beam's material; the others
            // their rule's, or reinforced concrete.
            var beamBand = zones.FirstOrDefault(zb => zb.Zone.Role == "ringBeam");
            foreach (var (lintel, piece, solid) in lintelBoxes)
            {
                // A downstand takes the ring beam zone's material, or null when there is none.
                // Other lintels take their rule's material, found by name, or else the material
                // named "Reinforced concrete".
                var material = lintel.Kind == "downstand" ? beamBand?.Zone.Material
                             : lintel.Rule?.Material is { } lintelMaterial ? Materials.Find(m, lintelMaterial)?.Id
                             : Materials.Find(m, "Reinforced concrete")?.Id;
                // A lintel with no material is drawn grey.
                var color = material is null ? "#a8a8a8" : Materials.ColorOf(m, material);
                // Only lintels of kind "lintel" carry a beam type id.
                parts.Add(new GeometryPart(lintel.Kind == "downstand" ? "Ring beam over opening"
                        : lintel.Precast ? "Lintel (precast)" : "Lintel (cast)", color, solid,
                    material, $"{lintel.Kind}:{lintel.Key}:{piece}")
                { TypeId = lintel.Kind == "lintel" ? lintel.Rule?.BeamTypeIn(m) : null });
            }
        }

        // The linings of the wall's own openings.
        foreach (var o in placed)
            if (BareOpenings.Lining(m, o, frame, o.Along - shift) is { } lining) parts.Add(lining);
        // Extent cuts run last, so they apply to every part, linings included.
        parts = LayerExtents.CutBy(wall, m, services, parts, problems);
        // The returned points are the trimmed start and end at the base height.
        return new ElementGeometry(parts, plan, [new Vec3(start.X, start.Y, z), new Vec3(end.X, end.Y, z)],
            problems.Count > 0 ? problems : null);
    }
}
