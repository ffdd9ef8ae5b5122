/*
 * Reads a floor's beamBlock settings and lays ribs as strips across the slab outline, within its
 * lowest section layer, then adds them as one merged "Beams" part. Quantities finds the ribs only
 * by the "beams" key that Apply gives that part, so it reads zero volume on geometry Apply has not
 * run on.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// A floor of beams and blocks: ribs at a spacing under its top layer, their run along x or y, kept
/// on the floor under <c>beamBlock</c> {spacing, width, along}; the ribs cut to its outline.
/// </summary>
public static class BeamBlock
{
    public sealed record Spec(double Spacing, double Width, bool AlongX);

    /// <summary>
    /// Returns null unless spacing exceeds 0.1; width defaults to 0.12, and any along other than
    /// "y" runs the ribs along x.
    /// </summary>
    public static Spec? Of(IModelView m, Entity slab) =>
        slab.Attrs["beamBlock"] is JsonObject o && Json.Number(o["spacing"]) is > 0.1 and var s
            ? new Spec(s, Json.Number(o["width"]) ?? 0.12, (string?)o["along"] != "y") : null;

    /// <summary>The ribs across the floor's lowest layer, as parts of their own.</summary>
    public static List<(Solid Solid, double Length)> Ribs(Entity slab, IModelView m, Spec spec)
    {
        var outline = Slabs.Contour(slab);
        var section = Slabs.Section(m, slab);
        if (outline.Count < 3 || section.Count == 0) return [];
        var low = section[0];
        double top = Slabs.Top(m, slab);
        Func<Vec2, double> across = spec.AlongX ? p => p.Y : p => p.X;
        Func<Vec2, double> run = spec.AlongX ? p => p.X : p => p.Y;
        double lo = outline.Min(across), hi = outline.Max(across);
        var ribs = new List<(Solid, double)>();
        // The first rib centre sits half a spacing in from the lowest extent: an extent of 0–4
        // with spacing 0.6 gives centres 0.3, 0.9 … 3.9.
        for (double c = lo + spec.Spacing / 2; c < hi; c += spec.Spacing)
        {
            // Two half-plane clips keep the outline within half the width on either side of the
            // centre line; a strip that misses the outline or fails to extrude is skipped.
            var strip = Polygon2.ClipHalf(Polygon2.ClipHalf(outline, p => across(p) - (c - spec.Width / 2)), p => c + spec.Width / 2 - across(p));
            if (strip.Count < 3 || Prism.ExtrudeFootprint(strip, top + low.From, low.To - low.From, "rib") is not { } s) continue;
            ribs.Add((s, strip.Max(run) - strip.Min(run)));
        }
        return ribs;
    }

    public static ElementGeometry Apply(Entity slab, ElementGeometry g, IModelView m, IServices? services, Spec spec)
    {
        var ribs = Ribs(slab, m, spec);
        // With no ribs, the geometry is returned unchanged.
        if (ribs.Count == 0) return g;
        var parts = g.Parts.ToList();
        parts.Add(new GeometryPart("Beams", "#9a9a9a", Openings.Combine([.. ribs.Select(r => r.Solid)], "beams"), null, "beams"));
        return g with { Parts = parts };
    }

    public static IEnumerable<QuantitySet> Quantities(Spec spec, ElementGeometry g, IModelView m, double grossVolume)
    {
        var beams = g.Parts.Where(p => p.Key == "beams").Sum(p => Measure.Volume(p.Solid));
        yield return new QuantitySet("Zensaren_BeamBlockQuantities",
        [
            new("BeamSpacing", spec.Spacing, "LENGTH"), new("BeamVolume", beams, "VOLUME", "Beams"),
            new("BeamShare", grossVolume > 0 ? beams / grossVolume : 0, "RATIO", "Beams in the floor"),
        ], "beams", "Beams and blocks");
    }
}
