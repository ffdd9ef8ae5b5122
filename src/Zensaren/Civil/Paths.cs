/*
 * Builds pavement paths along a stored line. Attrs checks and stores the courses, and Of reads
 * them back with defaults. Geometry, GroundCutters and Quantities then work over the same line.
 * Each straight piece is swept with a cross-section of (across, height) pairs relative to the
 * ground elevations at its two ends. The surface's top therefore sits at ground level, with the
 * courses measured downwards from it.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Paths: pavements along a line ("path"), their top at the ground, a surface course over a
/// base course, and kerbs along both sides where asked.</summary>
public static class Paths
{
    public sealed record Courses(double Width, double SurfaceThickness, double BaseThickness, bool Kerb, double KerbHeight, double KerbWidth);

    public static JsonObject Attrs(IReadOnlyList<Vec2> path, Courses c, string surfaceMaterialId, string baseMaterialId)
    {
        // Width must be above zero, and a NaN fails this test too. One course may be zero but not
        // both. The kerb sizes are not checked here.
        if (!(c.Width > 0) || c.SurfaceThickness < 0 || c.BaseThickness < 0 || c.SurfaceThickness + c.BaseThickness <= 0)
            throw new CommandException("A path has a width, and courses that are not all nothing.");
        return new JsonObject
        {
            ["path"] = Terrains.ContourJson(path), ["width"] = c.Width, ["surfaceThickness"] = c.SurfaceThickness,
            ["baseThickness"] = c.BaseThickness, ["kerb"] = c.Kerb, ["kerbHeight"] = c.KerbHeight, ["kerbWidth"] = c.KerbWidth,
            ["surfaceMaterial"] = surfaceMaterialId, ["baseMaterial"] = baseMaterialId,
        };
    }

    private static Courses Of(Entity e) => new(e.NumOrNull("width") ?? 1.5, e.NumOrNull("surfaceThickness") ?? 0.06,
        e.NumOrNull("baseThickness") ?? 0.2, e.Bool("kerb"), e.NumOrNull("kerbHeight") ?? 0.1, e.NumOrNull("kerbWidth") ?? 0.1);

    /// <summary>
    /// One piece for each pair of neighbouring points, so a line of fewer than two points yields
    /// none. Ground is sampled only at the piece's ends.
    /// </summary>
    private static IEnumerable<(Vec2 A, Vec2 B, double Za, double Zb)> Pieces(IModelView m, Entity e)
    {
        var line = PointLists.Xy(e.Attrs["path"]);
        for (int i = 0; i + 1 < line.Count; i++)
            yield return (line[i], line[i + 1], SiteGround.At(m, line[i]), SiteGround.At(m, line[i + 1]));
    }

    public static ElementGeometry? Geometry(Entity e, IModelView m)
    {
        var c = Of(e);
        // With the defaults 0.06 and 0.2: top = -0.06 and bottom = -0.26 below the ground.
        double w = c.Width / 2, top = -c.SurfaceThickness, bottom = top - c.BaseThickness;
        // The surface section spans top up to 0, and the base spans bottom up to top, so the two
        // stack without a gap.
        var surface = new List<(double, double)> { (-w, top), (w, top), (w, 0), (-w, 0) };
        var under = new List<(double, double)> { (-w, bottom), (w, bottom), (w, top), (-w, top) };
        var parts = new List<GeometryPart>();
        string surfaceColor = Materials.ColorOf(m, e.Str("surfaceMaterial")), baseColor = Materials.ColorOf(m, e.Str("baseMaterial"));
        foreach (var (a, b, za, zb) in Pieces(m, e))
        {
            // A course of zero thickness is skipped rather than swept flat.
            if (c.SurfaceThickness > 0 && SiteGround.Sweep(a, b, surface, za, zb, "surface") is { } s)
                parts.Add(new GeometryPart("Surface course", surfaceColor, s, e.Str("surfaceMaterial"), "surface"));
            if (c.BaseThickness > 0 && SiteGround.Sweep(a, b, under, za, zb, "base") is { } u)
                parts.Add(new GeometryPart("Base course", baseColor, u, e.Str("baseMaterial"), "base"));
            if (c.Kerb && c.KerbWidth > 0)
                foreach (double side in new[] { 1.0, -1.0 })
                {
                    // Side 1 and -1 give both kerbs. Min and Max keep the section's x ordered on
                    // the negative side: w = 0.75 and kerb 0.1 give -0.85 to -0.75. The kerb rises
                    // from the base's bottom to KerbHeight over the ground.
                    double inner = side * w, outer = side * (w + c.KerbWidth);
                    var kerb = new List<(double, double)> { (Math.Min(inner, outer), bottom), (Math.Max(inner, outer), bottom), (Math.Max(inner, outer), c.KerbHeight), (Math.Min(inner, outer), c.KerbHeight) };
                    if (SiteGround.Sweep(a, b, kerb, za, zb, "kerb") is { } k)
                        parts.Add(new GeometryPart("Kerb", Materials.DefaultColor, k, null, "kerb"));
                }
        }
        // In plan, the path drawn by its outline at its half-width, and by its kerbs' outer edge where it has them.
        var line = PointLists.Xy(e.Attrs["path"]);
        // Each outline is a closed ring, one offset walked forward and the opposite offset walked
        // back. With kerbs there are two rings, at the half-width and at the kerb's outer edge.
        List<PlanItem> plan = [.. (c.Kerb && c.KerbWidth > 0 ? new[] { w, w + c.KerbWidth } : [w])
            .Select(h => new PlanItem("path", true, [.. Ditches.Offset(line, h), .. Enumerable.Reverse(Ditches.Offset(line, -h))]))];
        // No parts at all, whether from too few points or from every sweep failing, gives an empty
        // geometry with a message.
        return parts.Count == 0 ? new ElementGeometry([], null, null, ["The path needs two points at least."]) : new ElementGeometry(parts, plan);
    }

    /// <summary>What the path digs out of the ground under it: its whole width and depth, up through the surface.</summary>
    public static List<Solid> GroundCutters(IModelView m, Entity e)
    {
        var c = Of(e);
        // The cutter takes in the kerbs' width. It reaches from the base's bottom to 1 above the
        // ground, whatever the kerb height.
        double w = c.Width / 2 + (c.Kerb ? c.KerbWidth : 0), bottom = -c.SurfaceThickness - c.BaseThickness;
        var section = new List<(double, double)> { (-w, bottom), (w, bottom), (w, 1), (-w, 1) };
        return [.. Pieces(m, e).Select(p => SiteGround.Sweep(p.A, p.B, section, p.Za, p.Zb, "path")).OfType<Solid>()];
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        var line = PointLists.Xy(e.Attrs["path"]);
        // Length is measured in plan, so a sloping path's length along the ground is not counted.
        double length = Enumerable.Range(0, Math.Max(0, line.Count - 1)).Sum(i => (line[i + 1] - line[i]).Length);
        var c = Of(e);
        // Volumes are plain length × width × thickness; kerbs and the extra or missing area at
        // bends are not counted.
        yield return new QuantitySet("Qto_PavementBaseQuantities",
        [
            new("Length", length, "LENGTH", "Length"), new("Width", c.Width, "LENGTH", "Width"),
            new("GrossArea", length * c.Width, "AREA", "Area"),
            new("SurfaceVolume", length * c.Width * c.SurfaceThickness, "VOLUME", "Surface course"),
            new("BaseVolume", length * c.Width * c.BaseThickness, "VOLUME", "Base course"),
        ]);
    }
}
