using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>The BVBS fabrication export.
/// A BVBS record is data the bender's machine is driven from, so it is
/// written from the same spec the bar was laid from.
/// Each record (`BF2D`) carries the header fields (`j` project, `r` plan,
/// `i` index, `p` mark, `l` length mm, `n` count, `e` weight kg, `d`
/// diameter mm, `g` steel, `s` bending diameter mm), the geometry block
/// (`G`, an `l`/`w` pair per leg) and the checksum (`C`).
/// Lengths are whole millimetres, swivels in degrees to two places,
/// weights in kg to three places.</summary>
public static class RebarBvbs {
    private static string I(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
    private static string D(double v, string f = "0.###") => v.ToString(f, CultureInfo.InvariantCulture);

    /// <summary>
    /// An '@' would end the field early and a line break would end the record, so both become
    /// spaces; null becomes empty.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace("@", " ").Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>The checksum: 96 - (sum of the record's preceding
    /// characters mod 32).</summary>
    public static int Checksum(string upToC) => 96 - upToC.Sum(c => (int)c) % 32;

    /// <summary>The leg lengths (mm) and swivels (degrees) of a spec's shape,
    /// the BVBS `l`/`w` pairs in order.</summary>
    public static List<(double Length, double SwivelDeg)> Legs(RebarSpec s) {
        if (s.Shape == "dot")
            return [(s["length"] * 1000.0, 0)];
        var nominal = RebarShapes.Nominal(s);
        var (start, end) = RebarShapes.HooksOf(s);
        // A hook bent less than 175 degrees is one more leg of the centreline, as the bar is drawn and cut.
        var bent = RebarShapes.Segments(s with { HookStart = start is { Angle: < 175 } ? start : null, HookEnd = end is { Angle: < 175 } ? end : null }).OfType<SegLine>().ToList();
        if (bent.Count > 0) nominal = [bent[0].A, .. bent.Select(x => x.B)];
        var radius = s.Diameter / 2;
        var legs = new List<(double, double)>();
        // A hook bent back at 175 degrees or more is written as its own leg, lengthened by half a
        // bar diameter.
        if (start is { Angle: >= 175 } h0) legs.Add(((h0.Length + radius) * 1000, 180));
        for (var i = 0; i + 1 < nominal.Count; i++) {
            var seg = nominal[i + 1] - nominal[i];
            // Repeated points give a zero-length leg, which is dropped, not written.
            if (seg.Length < 1e-9) continue;
            // Each end of a leg that meets a bend or a turned-back hook gains half a diameter; a
            // straight end gains nothing.
            var deductions = (i > 0 || start is { Angle: >= 175 } ? 1 : 0)
                             + (i + 2 < nominal.Count || end is { Angle: >= 175 } ? 1 : 0);
            var swivel = 0.0;
            if (i + 2 < nominal.Count) {
                var prev = nominal[i + 1] - nominal[i];
                var next = nominal[i + 2] - nominal[i + 1];
                // Signed turn from this leg to the next: atan2 of cross over dot, so a left turn
                // is positive and a right turn negative, within -180..180.
                swivel = Math.Atan2(prev.X * next.Y - prev.Y * next.X, Vec2.Dot(prev, next)) * 180 / Math.PI;
            } else if (end is { Angle: >= 175 }) swivel = 180;
            legs.Add(((seg.Length + deductions * radius) * 1000, Math.Round(swivel, 2)));
        }
        if (end is { Angle: >= 175 } h) legs.Add(((h.Length + radius) * 1000, 0));
        return legs;
    }

    /// <summary>One BVBS record for a mark: header, geometry and checksum.</summary>
    public static string Record(string project, string plan, string index, int mark, RebarSpec s, int count, string steel) {
        var lenM = RebarShapes.Length(s);
        var massKg = lenM * RebarShapes.MassPerMetre(s.Diameter);
        var sb = new StringBuilder("BF2D@H");
        sb.Append('j').Append(Clean(project)).Append('@');
        sb.Append('r').Append(Clean(plan)).Append('@');
        sb.Append('i').Append(Clean(index)).Append('@');
        sb.Append('p').Append(mark.ToString(CultureInfo.InvariantCulture)).Append('@');
        sb.Append('l').Append(I(lenM * 1000)).Append('@');
        sb.Append('n').Append(count.ToString(CultureInfo.InvariantCulture)).Append('@');
        sb.Append('e').Append(D(massKg)).Append('@');
        sb.Append('d').Append(I(s.Diameter * 1000)).Append('@');
        sb.Append('g').Append(Clean(steel)).Append('@');
        sb.Append('s').Append(I(RebarShapes.RadiusOf(s) * 2 * 1000)).Append('@');
        sb.Append("v@");
        sb.Append('G');
        foreach (var (l, w) in Legs(s))
            sb.Append('l').Append(I(l)).Append("@w").Append(D(w, "0.##")).Append('@');
        // The checksum covers everything before 'C', including 'C' itself is excluded; appending
        // it after computing keeps the sum over the preceding characters only.
        sb.Append('C');
        var check = Checksum(sb.ToString());
        sb.Append(check.ToString(CultureInfo.InvariantCulture)).Append('@');
        return sb.ToString();
    }

    /// <summary>Every scheduled mark in the model whose view still exists,
    /// with the number of bars laid.</summary>
    private static List<(int Mark, RebarSpec Spec, int Count, Entity E)> Marks(IModelView m) {
        var all = new List<(int, RebarSpec, int, Entity)>();
        // Bars whose view is gone are left out of both the schedule and the export.
        foreach (var bar in m.OfClass("ZensarenRebar").Where(e => !e.Bool("excludeSchedule") && Views.Find(m, e.Str("viewId") ?? "") != null))
            all.Add((Rebars.Mark(bar), Rebars.SpecOf(bar), Rebars.Pieces(bar), bar));
        foreach (var run in m.OfClass("ZensarenRebarRun").Where(e => !e.Bool("excludeSchedule") && Views.Find(m, e.Str("viewId") ?? "") != null)) {
            var spec = Rebars.SpecOf(run);
            var positions = Rebars.RunOf(run, spec).Positions;
            // A run lays one bar per position, so its count is positions times the per-position
            // count.
            all.Add((Rebars.Mark(run), spec, positions.Count * Rebars.Count(run), run));
        }
        // One record per mark of a partition (marks count from 1 in each), the counts summed.
        return all.GroupBy(x => (Rebars.Partition(x.Item4), x.Item1)).OrderBy(g => g.Key)
            .Select(g => (g.Key.Item2, g.First().Item2, g.Sum(x => x.Item3), g.First().Item4)).ToList();
    }

    /// <summary>The label for the schedule's `Shape` column.</summary>
    private static string CodeOf(RebarSpec s, Entity e) {
        if (e.Attrs["shapeDef"] is JsonObject d) return ((string?)d["standard"] + " " + (string?)d["code"]).Trim();
        return s.Shape;
    }

    public static void Register(IModuleRegistry r) {
        // The shared table: one row per mark, a cell per bent dimension.
        r.Query("bendingSchedule", (q, args) => {
            var marks = Marks(q.Model);
            var maxDims = marks.Count == 0 ? 0 : marks.Max(x => RebarShapeData.Dims(x.Spec).Count);
            // Dimension columns are lettered from A and capped at eight, H; further dimensions of
            // any shape are not shown.
            var dimCols = Enumerable.Range(0, Math.Min(maxDims, 8)).Select(i => ((char)('A' + i)).ToString()).ToList();
            var rows = new JsonArray();
            foreach (var (mark, s, count, e) in marks) {
                var dims = RebarShapeData.Dims(s);
                var len = RebarShapes.Length(s);
                var row = new JsonArray(mark, Math.Round(s.Diameter * 1000), CodeOf(s, e));
                for (var i = 0; i < dimCols.Count; i++)
                    row.Add(i < dims.Count ? (JsonNode)dims[i].Mm : null);
                row.Add((JsonNode)count);
                row.Add((JsonNode)Math.Round(len, 3));
                row.Add((JsonNode)Math.Round(len * count, 3));
                row.Add((JsonNode)Math.Round(len * count * RebarShapes.MassPerMetre(s.Diameter), 2));
                rows.Add(row);
            }
            return new JsonObject {
                ["columns"] = new JsonArray(new[] { "Mark", "Ø (mm)", "Shape" }
                    .Concat(dimCols.Select(c => c + " (mm)"))
                    .Concat(new[] { "No.", "Length (m)", "Total (m)", "Mass (kg)" })
                    .Select(c => (JsonNode?)c).ToArray()),
                ["rows"] = rows,
            };
        });
        r.Query("exportBvbs", (q, args) => {
            var m = q.Model;
            var project = Spatial.Project(m)?.Name ?? "";
            var sb = new StringBuilder();
            var sent = 0;
            foreach (var (mark, s, count, e) in Marks(m)) {
                var planName = Views.Find(m, e.Str("viewId") ?? "")?.Name ?? "";
                // Plan and index passed in the arguments override the view name and the empty
                // default for every record.
                sb.Append(Record(project, (string?)args["plan"] ?? planName, (string?)args["index"] ?? "", mark, s,
                    count, e.Str("steel") ?? "B500C")).Append("\r\n");
                sent++;
            }
            // Bars laid by types are counted only to report how many are left out of the file.
            var entries = new[] { TypeStirrups.Entries(m).Count(), ColumnBars.Entries(m).Count() };
            var left = entries.Sum();
            // An empty export fails with a message, telling apart a model whose only bars came
            // from types.
            if (sent == 0)
                throw new CommandException(left > 0
                    ? "Only bars laid by types: they have no drawn shape to write."
                    : "There are no bars to write.");
            var name = Clean(project);
            return new JsonObject {
                ["text"] = sb.ToString(), ["file"] = $"{(name.Length > 0 ? name : "bars")}.abs",
                ["records"] = sent, ["leftOut"] = left,
            };
        });
    }
}
