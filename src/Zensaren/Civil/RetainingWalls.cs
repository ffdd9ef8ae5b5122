/*
 * Builds retaining walls along a stored line. Attrs checks and stores a Spec, and Of reads it back
 * with defaults. Pieces turns each straight piece into absolute crown and base elevations by
 * sampling the ground on both sides of its midpoint. Geometry sweeps a stem and a footing from
 * those elevations, and Quantities sums over the same pieces, so the two agree on length and stem
 * height.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Retaining walls along a line ("path"): a stem of a thickness holding the high ground
/// on one side, its crown the height over that ground (or a fixed elevation), embedded under the
/// low ground, on a footing.</summary>
public static class RetainingWalls
{
    public sealed record Spec(double Thickness, double Height, double? TopElevation, double Embed, double FootingWidth,
        double FootingThickness, bool HighLeft);

    public static JsonObject Attrs(IReadOnlyList<Vec2> line, Spec s, string materialId)
    {
        // A NaN thickness fails here. A height of zero is allowed, and TopElevation is not
        // checked.
        if (!(s.Thickness > 0) || s.Height < 0 || s.Embed < 0 || s.FootingThickness < 0 || s.FootingWidth < 0)
            throw new CommandException("A retaining wall has a thickness above zero, and no size below zero.");
        var a = new JsonObject
        {
            ["path"] = Terrains.ContourJson(line), ["thickness"] = s.Thickness, ["height"] = s.Height, ["embed"] = s.Embed,
            ["footingWidth"] = s.FootingWidth, ["footingThickness"] = s.FootingThickness, ["side"] = s.HighLeft ? "left" : "right",
            ["material"] = materialId,
        };
        if (s.TopElevation is { } top) a["topElevation"] = top;
        return a;
    }

    /// <summary>
    /// Any side other than "right", a missing one included, makes the left side high.
    /// </summary>
    private static Spec Of(Entity e) => new(e.NumOrNull("thickness") ?? 0.3, e.NumOrNull("height") ?? 1, e.NumOrNull("topElevation"),
        e.NumOrNull("embed") ?? 0.3, e.NumOrNull("footingWidth") ?? 0.8, e.NumOrNull("footingThickness") ?? 0.3, e.Str("side") != "right");

    // Each straight piece: its ends, and the crown and the base of the stem there.
    private static IEnumerable<(Vec2 A, Vec2 B, double Crown, double Base)> Pieces(IModelView m, Entity e, Spec s)
    {
        var line = PointLists.Xy(e.Attrs["path"]);
        for (int i = 0; i + 1 < line.Count; i++)
        {
            // side is a unit vector across the piece, flipped when the high ground is on the
            // right.
            Vec2 a = line[i], b = line[i + 1], mid = (a + b) * 0.5, side = (b - a).Normalized().Perp * (s.HighLeft ? 1 : -1);
            // Samples are taken 0.5 beyond each face: thickness 0.3 gives 0.65 from the centre
            // line.
            double reach = s.Thickness / 2 + 0.5;
            double high = SiteGround.At(m, mid + side * reach), low = SiteGround.At(m, mid - side * reach);
            // Ground samples 10.2 and 9.0 with Height 1 and Embed 0.3 give crown 11.2 and base
            // 8.7. A TopElevation replaces the crown outright.
            double crown = s.TopElevation ?? Math.Max(high, low) + s.Height;
            yield return (a, b, crown, Math.Min(high, low) - s.Embed);
        }
    }

    public static ElementGeometry? Geometry(Entity e, IModelView m)
    {
        var s = Of(e);
        string? mat = e.Str("material");
        string color = Materials.ColorOf(m, mat);
        var parts = new List<GeometryPart>();
        // The footing is never narrower than the stem; f is its half-width.
        double t = s.Thickness / 2, f = Math.Max(s.FootingWidth, s.Thickness) / 2;
        foreach (var (a, b, crown, bottom) in Pieces(m, e, s))
        {
            // The ends' elevations are passed as 0 because crown and bottom are already absolute.
            // A stem of no height is skipped.
            if (crown - bottom > 1e-6 && SiteGround.Sweep(a, b, [(-t, bottom), (t, bottom), (t, crown), (-t, crown)], 0, 0, "stem") is { } stem)
                parts.Add(new GeometryPart("Stem", color, stem, mat, "stem"));
            // The footing hangs below the stem's base by its thickness, centred on the line.
            if (s.FootingThickness > 0 && SiteGround.Sweep(a, b, [(-f, bottom - s.FootingThickness), (f, bottom - s.FootingThickness), (f, bottom), (-f, bottom)], 0, 0, "footing") is { } foot)
                parts.Add(new GeometryPart("Footing", color, foot, mat, "footing"));
        }
        return parts.Count == 0 ? new ElementGeometry([], null, null, ["The wall needs two points at least."]) : new ElementGeometry(parts);
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        var s = Of(e);
        var pieces = Pieces(m, e, s).ToList();
        // Length is the plan length of the pieces.
        double length = pieces.Sum(p => (p.B - p.A).Length);
        // The face is each piece's length times its stem height. Max keeps a TopElevation below
        // the base from counting negative.
        double face = pieces.Sum(p => (p.B - p.A).Length * Math.Max(0, p.Crown - p.Base));
        // Length 10, stem height 1.6, thickness 0.3 and footing 0.8 × 0.3 give face 16 and volume
        // 4.8 + 2.4 = 7.2.
        yield return new QuantitySet("Qto_WallBaseQuantities",
        [
            new("Length", length, "LENGTH", "Length"), new("Width", s.Thickness, "LENGTH", "Thickness"),
            new("GrossSideArea", face, "AREA", "Face"),
            new("GrossVolume", face * s.Thickness + length * Math.Max(s.FootingWidth, s.Thickness) * s.FootingThickness, "VOLUME", "Volume"),
        ]);
    }
}
