using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Rebar;

/// <summary>Where the bars of a run stand along its path: at the run's step, or a zone's own step within it,
/// each stretch's bars centred in it.</summary>
public static class Runs
{
    /// <summary>A stretch of the path (metres from its start) whose bars stand at their own step.</summary>
    public sealed record Zone(double Start, double End, double Step)
    {
        public static Zone? From(JsonNode? n) =>
            n is JsonObject o && Json.Number(o["from"]) is double a && Json.Number(o["to"]) is double b && b > a
                && Json.Number(o["step"]) is double s && s > 0 ? new Zone(a, b, s) : null;
    }

    /// <summary>The stretches the path falls into: the zones within it, in order, and the step between them.</summary>
    private static List<(double A, double B, double Step)> Stretches(double length, double step, List<Zone>? zones)
    {
        var list = new List<(double, double, double)>();
        var at = 0.0;
        foreach (var z in (zones ?? []).OrderBy(z => z.Start))
        {
            var (a, b) = (Math.Max(z.Start, at), Math.Min(z.End, length));
            if (b <= a) continue;
            if (a > at + 1e-9) list.Add((at, a, step));
            list.Add((a, b, z.Step));
            at = b;
        }
        if (length > at + 1e-9 || list.Count == 0) list.Add((at, length, step));
        return list;
    }

    /// <summary>The bars' places along the path: in each stretch as many as its step allows from end to end, centred.</summary>
    public static List<double> Positions(double length, double step, List<Zone>? zones)
    {
        var positions = new List<double>();
        if (!(step > 0) || !(length >= 0)) return positions;
        foreach (var (a, b, s) in Stretches(length, step, zones))
        {
            var n = (int)Math.Min(Rebars.MaxCount, Math.Floor((b - a) / s + 1e-9) + 1);
            var start = a + (b - a - (n - 1) * s) / 2;
            for (int i = 0; i < n; i++)
                // A bar where two stretches meet stands once.
                if (positions.Count == 0 || start + i * s - positions[^1] > 1e-6) positions.Add(start + i * s);
        }
        return positions;
    }

    /// <summary>The step as a label writes it, in millimetres: one step, or each stretch's in order.</summary>
    public static string StepText(double length, double step, List<Zone>? zones) =>
        string.Join("/", Stretches(length, step, zones).Select(s => RebarShapes.Mm(s.Step)));
}
