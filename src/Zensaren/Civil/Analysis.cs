using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// A terrain's analysis: each triangle banded by its slope, its elevation, or how far sculpting and
/// platforms moved the ground from the land as found (cut and fill); shown as coloured fills in
/// plan, a coloured overlay in 3D, and a legend.
/// </summary>
public static class Analysis
{
    public static readonly string[] Kinds = ["none", "slope", "elevation", "cutfill"];

    public sealed record Band(double From, double To, string Color);

    /// <summary>The banded triangles (plan rings, band index) and the bands, with what the values are in.</summary>
    public sealed record Result(string Kind, string Unit, IReadOnlyList<Band> Bands, IReadOnlyList<(Vec3[] Corners, int Band)> Triangles);

    private static readonly string[] Ramp = ["#2c7bb6", "#67a9cf", "#abd9e9", "#ffffbf", "#fdae61", "#f46d43", "#d73027"];

    public static Result? Of(IModelView m, Entity e, string kind)
    {
        if (kind is not ("slope" or "elevation" or "cutfill")) return null;
        var t = Terrains.Of(e);
        var tin = t.Tin;
        if (tin.Triangles.Count == 0) return null;
        var tris = tin.Triangles.Select(x => new[] { tin.Points[x.A], tin.Points[x.B], tin.Points[x.C] }).ToList();
        List<double> values;
        List<Band> bands;
        string unit;
        switch (kind)
        {
            case "slope":
                values = [.. tris.Select(c => Vec3.Cross(c[1] - c[0], c[2] - c[0]) is var n && Math.Abs(n.Z) > 1e-12
                    ? Math.Sqrt(n.X * n.X + n.Y * n.Y) / Math.Abs(n.Z) * 100 : 1000)];
                bands = Banded([0, 2, 5, 10, 20, 35, double.PositiveInfinity]);
                unit = "%";
                break;
            case "elevation":
                values = [.. tris.Select(c => (c[0].Z + c[1].Z + c[2].Z) / 3)];
                double lo = t.Bounds.Min.Z, hi = t.Bounds.Max.Z, step = Math.Max((hi - lo) / Ramp.Length, 1e-6);
                bands = Banded([.. Enumerable.Range(0, Ramp.Length + 1).Select(i => lo + step * i)]);
                unit = "m";
                break;
            default:
                // Against the land as found: the existing surface under each triangle's middle.
                var found = Terrains.Existing(e);
                values = [.. tris.Select(c =>
                {
                    var mid = (c[0] + c[1] + c[2]) / 3;
                    double now = Proposed(m, e, t, mid.Xy) ?? mid.Z;
                    return now - (found.ElevationAt(mid.X, mid.Y) ?? mid.Z);
                })];
                bands = Banded([double.NegativeInfinity, -1, -0.25, -0.01, 0.01, 0.25, 1, double.PositiveInfinity]);
                unit = "m";
                break;
        }
        int BandOf(double v) => Math.Max(0, bands.FindLastIndex(b => v >= b.From));
        return new Result(kind, unit, bands, [.. tris.Select((c, i) => (c, BandOf(values[i])))]);
    }

    private static List<Band> Banded(double[] edges) =>
        [.. Enumerable.Range(0, edges.Length - 1).Select(i => new Band(edges[i], edges[i + 1],
            Ramp[(int)Math.Round(i * (Ramp.Length - 1) / (double)Math.Max(1, edges.Length - 2))]))];

    /// <summary>The level the design gives a plan point: a platform's level where one covers it,
    /// else the terrain's ground there; null off the terrain.</summary>
    public static double? Proposed(IModelView m, Entity e, Terrain t, Vec2 at)
    {
        foreach (var pad in Terrains.Pads(m, e.Id))
            if (ArcOutline.BuiltOf(pad) is { Count: >= 3 } outline && Polygon2.Contains(outline, at)
                && !OutlineHoles.Built(pad).Any(h => Polygon2.Contains(h, at)))
                return pad.Num("elevation");
        return t.ElevationAt(at.X, at.Y);
    }

    /// <summary>The triangles as plan fills, coloured by band.</summary>
    public static IEnumerable<(IReadOnlyList<IReadOnlyList<Vec2>> Rings, string Color)> Fills(Result r) =>
        r.Triangles.Select(x => ((IReadOnlyList<IReadOnlyList<Vec2>>)[x.Corners.Select(c => c.Xy).ToArray()], r.Bands[x.Band].Color));

    /// <summary>One overlay a band: its triangles lifted a centimetre over the ground.</summary>
    public static IEnumerable<GeometryPart> Overlay(Result r)
    {
        for (int b = 0; b < r.Bands.Count; b++)
        {
            var pts = new List<Vec3>();
            var tris = new List<(int, int, int)>();
            foreach (var (corners, band) in r.Triangles.Where(x => x.Band == b))
            {
                tris.Add((pts.Count, pts.Count + 1, pts.Count + 2));
                pts.AddRange(corners.Select(c => c with { Z = c.Z + 0.01 }));
            }
            if (SolidFromMesh.Build(pts, tris, "analysis") is { } s)
                yield return new GeometryPart($"{r.Kind} {Label(r.Bands[b], r.Unit)}", r.Bands[b].Color, s, null, $"analysis:{b}");
        }
    }

    /// <summary>The legend: each band's range, colour, and the plan area in it.</summary>
    public static JsonNode Legend(Result r) => new JsonObject
    {
        ["kind"] = r.Kind,
        ["unit"] = r.Unit,
        ["bands"] = new JsonArray([.. r.Bands.Select((b, i) => new JsonObject
        {
            ["from"] = double.IsFinite(b.From) ? Math.Round(b.From, 3) : null,
            ["to"] = double.IsFinite(b.To) ? Math.Round(b.To, 3) : null,
            ["label"] = Label(b, r.Unit),
            ["color"] = b.Color,
            ["area"] = Math.Round(r.Triangles.Where(x => x.Band == i).Sum(x =>
                Math.Abs(Vec2.Cross(x.Corners[1].Xy - x.Corners[0].Xy, x.Corners[2].Xy - x.Corners[0].Xy)) / 2), 2),
        })]),
    };

    private static string Label(Band b, string unit) =>
        !double.IsFinite(b.From) ? $"< {b.To:0.##} {unit}" : !double.IsFinite(b.To) ? $"≥ {b.From:0.##} {unit}" : $"{b.From:0.##}–{b.To:0.##} {unit}";
}
