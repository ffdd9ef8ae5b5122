using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Solves a pitched roof over a convex outline: each eave's plane rises from the eave at its pitch,
/// and the roof is where the lowest of them lies, over the outline pushed out by the overhangs. The
/// planes meet on ridges and hips; a gable edge has no plane and closes the roof with a gable.
/// </summary>
public static class RoofSolver
{
    /// <summary>The outline turned anticlockwise, each rule kept with its edge.</summary>
    public static (IReadOnlyList<Vec2> Sides, IReadOnlyList<EdgeRule> Rules) Orient(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules)
    {
        if (Polygon2.SignedArea(outline) >= 0) return (outline, rules);
        int n = outline.Count;
        // Reversed, edge k runs from old corner n-1-k to n-2-k: the old edge n-2-k.
        return ([.. outline.Reverse()], [.. Enumerable.Range(0, n).Select(k => rules[((n - 2 - k) % n + n) % n])]);
    }

    /// <summary>The outline with each edge moved out by its distance.</summary>
    public static Vec2[] OffsetEdges(IReadOnlyList<Vec2> sides, double[] by)
    {
        int n = sides.Count;
        var moved = new Vec2[n];
        for (int i = 0; i < n; i++)
        {
            int p = (i + n - 1) % n;
            Vec2 d0 = (sides[i] - sides[p]).Normalized(), d1 = (sides[(i + 1) % n] - sides[i]).Normalized();
            Vec2 a = sides[p] - d0.Perp * by[p], b = sides[i] - d1.Perp * by[i];
            double cross = Vec2.Cross(d0, d1);
            moved[i] = Math.Abs(cross) < 1e-12 ? b : a + d0 * (Vec2.Cross(b - a, d1) / cross);
        }
        return moved;
    }

    /// <summary>Why the outline and rules give no roof, or null when they do.</summary>
    public static string? Problem(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules)
    {
        if (outline.Count < 3) return "A roof needs at least 3 corners.";
        if (!rules.Any(r => r.Kind == EdgeKind.Eave)) return "A pitched roof needs at least one eave.";
        if (rules.Any(r => r.Kind == EdgeKind.Eave && !(r.Pitch > 0 && r.Pitch <= 80))) return "An eave's pitch is between 0 and 80°.";
        if (rules.Any(r => r.Overhang < 0 || r.Overhang > 3)) return "An overhang is from 0 to 3 m.";
        var (sides, _) = Orient(outline, rules);
        int n = sides.Count;
        for (int i = 0; i < n; i++)
            if (Vec2.Cross(sides[(i + 1) % n] - sides[i], sides[(i + 2) % n] - sides[(i + 1) % n]) < -1e-9)
                return "The roof's outline has a re-entrant corner: only a convex outline is solved here.";
        return null;
    }

    /// <summary>Why the outline takes no vault: a vault stands on four sides, its two eaves opposite and
    /// parallel, its rise above zero and no more than half its span.</summary>
    public static string? BarrelProblem(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, double? rise)
    {
        if (outline.Count != 4) return "A barrel vault stands on four sides.";
        var eaves = Enumerable.Range(0, 4).Where(k => rules[k].Kind == EdgeKind.Eave).ToList();
        if (eaves.Count != 2 || eaves[1] - eaves[0] != 2) return "A barrel vault has two eaves across from each other, and gables at its ends.";
        Vec2 a = outline[eaves[0]], b = outline[eaves[0] + 1], c = outline[eaves[1]], d = outline[(eaves[1] + 1) % 4];
        if (Math.Abs(Vec2.Cross((b - a).Normalized(), (d - c).Normalized())) > 1e-6) return "A barrel vault's eaves run parallel.";
        double span = Math.Abs(Vec2.Dot(c - a, (b - a).Normalized().Perp));
        if (rise is { } r && !(r > 0 && r <= span / 2 + 1e-9)) return $"A barrel vault's rise is above zero and at most half its span ({span / 2:0.###} m).";
        return null;
    }

    /// <summary>A barrel vault: a circular arc of the rise over the span between the eaves, in facets of
    /// at most step degrees, run from gable to gable.</summary>
    public static RoofShape SolveBarrel(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, double? rise, double step)
    {
        var (sides, oriented) = Orient(outline, rules);
        if (BarrelProblem(sides, oriented, rise) is { } problem) throw new ArgumentException(problem);
        int e = Enumerable.Range(0, 4).First(k => oriented[k].Kind == EdgeKind.Eave);
        Vec2 a = sides[e], b = sides[e + 1], dir = (b - a).Normalized(), across = dir.Perp;
        double span = Vec2.Dot(sides[(e + 2) % 4] - a, across), r = rise ?? span / 4;
        double radius = (span * span / 4 + r * r) / (2 * r), zc = r - radius;
        var centre = a + across * (span / 2);
        // The eave outline: the plates pushed out by the overhangs, the arc carried on past the eaves.
        var outer = OffsetEdges(sides, [.. oriented.Select(x => x.Overhang)]);
        double lo = outer.Min(p => Vec2.Dot(p - a, dir)), hi = outer.Max(p => Vec2.Dot(p - a, dir));
        double w0 = outer.Min(p => Vec2.Dot(p - centre, across)), w1 = outer.Max(p => Vec2.Dot(p - centre, across));
        double t0 = Math.Asin(Math.Clamp(w0 / radius, -1, 1)), t1 = Math.Asin(Math.Clamp(w1 / radius, -1, 1));
        // An even count, so a vault with like overhangs has its crown on a facet's edge.
        int n = Math.Max(2, (int)Math.Ceiling((t1 - t0) / (step * Math.PI / 180)));
        n += n % 2;
        Vec3 At(double along, double t)
        {
            var p = centre + dir * (along - Vec2.Dot(centre - a, dir)) + across * (radius * Math.Sin(t));
            return new Vec3(p.X, p.Y, zc + radius * Math.Cos(t));
        }
        var planes = new List<RoofShape.Plane>();
        for (int k = 0; k < n; k++)
        {
            double ta = t0 + (t1 - t0) * k / n, tb = t0 + (t1 - t0) * (k + 1) / n;
            planes.Add(new RoofShape.Plane([At(lo, ta), At(hi, ta), At(hi, tb), At(lo, tb)], Math.Abs((ta + tb) / 2) * 180 / Math.PI));
        }
        var lines = new List<RoofShape.Line> { new(At(lo, t0), At(hi, t0), LineKind.Eave), new(At(hi, t1), At(lo, t1), LineKind.Eave) };
        for (int k = 0; k < n; k++)
        {
            double ta = t0 + (t1 - t0) * k / n, tb = t0 + (t1 - t0) * (k + 1) / n;
            lines.Add(new(At(lo, ta), At(lo, tb), LineKind.Verge));
            lines.Add(new(At(hi, ta), At(hi, tb), LineKind.Verge));
        }
        var gables = new List<(string, Vec3[])>();
        foreach (var g in Enumerable.Range(0, 4).Where(k => oriented[k].Kind == EdgeKind.Gable))
        {
            double along = Vec2.Dot(sides[g] - a, dir);
            var face = new List<Vec3> { At(along, Math.Asin(-span / 2 / radius)) with { Z = 0 }, At(along, Math.Asin(span / 2 / radius)) with { Z = 0 } };
            face.AddRange(Enumerable.Range(0, n + 1).Select(k => Math.Asin(span / 2 / radius) - 2 * Math.Asin(span / 2 / radius) * k / n).Select(t => At(along, t)));
            gables.Add(($"gable:{g}", [.. face.Where((p, i) => i < 2 || p.Z > 1e-9)]));
        }
        return new RoofShape(planes, gables, lines, sides, oriented, new RoofShape.Vault(zc, centre, across));
    }

    /// <summary>The roof's planes, gables and lines from z = 0 at the plates. A mansard's lower planes
    /// rise at the eaves' pitch to its break; over the break, its upper planes rise at their own.</summary>
    public static RoofShape Solve(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, Mansard? mansard)
    {
        if (Problem(outline, rules) is { } problem) throw new ArgumentException(problem);
        if (mansard is not null && !(mansard.UpperPitch > 0 && mansard.UpperPitch <= 80 && mansard.Height > 0))
            throw new ArgumentException("A mansard's upper pitch is between 0 and 80°, and its break above the eaves.");
        var (sides, oriented) = Orient(outline, rules);
        int n = sides.Count;
        var eaves = OffsetEdges(sides, [.. oriented.Select(r => r.Overhang)]);
        var eave = Enumerable.Range(0, n).Where(i => oriented[i].Kind == EdgeKind.Eave).ToList();
        double Tan(double deg) => Math.Tan(deg * Math.PI / 180);
        // How far in from eave i's line a plan point lies, and the height of its lower and upper planes there.
        double D(int i, Vec2 p) => Vec2.Dot(p - sides[i], (sides[(i + 1) % n] - sides[i]).Normalized().Perp);
        double H(int i, Vec2 p) => Tan(oriented[i].Pitch) * D(i, p);
        double brk = mansard?.Height ?? double.PositiveInfinity;
        double U(int i, Vec2 p) => brk + Tan(mansard!.UpperPitch) * (D(i, p) - brk / Tan(oriented[i].Pitch));
        var heights = eave.Select(i => (Func<Vec2, double>)(p => H(i, p))).ToList();
        if (mansard is not null) heights.AddRange([.. eave.Select(i => (Func<Vec2, double>)(p => U(i, p))), _ => brk]);
        double Low(Vec2 p)
        {
            double low = eave.Min(i => H(i, p));
            return mansard is null || low <= brk ? low : eave.Min(i => U(i, p));
        }
        var planes = new List<RoofShape.Plane>();
        var upper = new List<bool>();
        void Add(IReadOnlyList<Vec2> region, Func<Vec2, double> z, double pitch, bool up)
        {
            if (region.Count < 3 || Math.Abs(Polygon2.SignedArea(region)) <= 1e-6) return;
            planes.Add(new RoofShape.Plane([.. Dedupe(region).Select(p => new Vec3(p.X, p.Y, z(p)))], pitch));
            upper.Add(up);
        }
        foreach (int i in eave)
        {
            IReadOnlyList<Vec2> region = eaves;
            foreach (int j in eave.Where(j => j != i)) region = Polygon2.ClipHalf(region, p => H(j, p) - H(i, p));
            if (mansard is not null) region = Polygon2.ClipHalf(region, p => brk - H(i, p));
            Add(region, p => H(i, p), oriented[i].Pitch, false);
        }
        if (mansard is not null)
        {
            IReadOnlyList<Vec2> inset = eaves;
            foreach (int j in eave) inset = Polygon2.ClipHalf(inset, p => H(j, p) - brk);
            if (inset.Count < 3 || Math.Abs(Polygon2.SignedArea(inset)) <= 1e-6) throw new ArgumentException("The mansard's break leaves no room for its upper roof.");
            foreach (int i in eave)
            {
                IReadOnlyList<Vec2> region = inset;
                foreach (int j in eave.Where(j => j != i)) region = Polygon2.ClipHalf(region, p => U(j, p) - U(i, p));
                Add(region, p => U(i, p), mansard.UpperPitch, true);
            }
        }
        // The gables: under the roof, over each gable edge at the plates.
        var gables = new List<(string, Vec3[])>();
        for (int i = 0; i < n; i++)
        {
            if (oriented[i].Kind != EdgeKind.Gable) continue;
            Vec2 a = sides[i], b = sides[(i + 1) % n];
            var ts = new SortedSet<double> { 0, 1 };
            for (int j = 0; j < heights.Count; j++)
                for (int k = j + 1; k < heights.Count; k++)
                {
                    double fa = heights[j](a) - heights[k](a), fb = heights[j](b) - heights[k](b);
                    if (Math.Abs(fa - fb) > 1e-12 && fa / (fa - fb) is var t && t > 1e-9 && t < 1 - 1e-9) ts.Add(t);
                }
            var top = ts.Reverse().Select(t => a + (b - a) * t).Select(p => new Vec3(p.X, p.Y, Low(p))).Where(p => p.Z > 1e-9);
            var face = new List<Vec3> { new(a.X, a.Y, 0), new(b.X, b.Y, 0) };
            face.AddRange(top);
            if (face.Count >= 3) gables.Add(($"gable:{i}", [.. face]));
        }
        // The lines: the planes' edges, shared ones a break (between a lower and an upper plane), a
        // ridge (level) or a hip, the others on the outline.
        var lines = new List<RoofShape.Line>();
        var edges = planes.SelectMany((p, k) => p.Points.Select((a, i) => (A: a, B: p.Points[(i + 1) % p.Points.Count], Up: upper[k]))).ToList();
        foreach (var (a, b, up) in edges)
        {
            if ((b - a).Length < 1e-6) continue;
            var twin = edges.FirstOrDefault(e => (e.A - b).Length < 1e-6 && (e.B - a).Length < 1e-6);
            if (twin != default)
            {
                // A shared edge is met from both its planes: it is drawn once.
                if (!lines.Any(l => (l.A - b).Length < 1e-6 && (l.B - a).Length < 1e-6))
                    lines.Add(new(a, b, twin.Up != up ? LineKind.Break : Math.Abs(a.Z - b.Z) < 1e-6 ? LineKind.Ridge : LineKind.Hip));
                continue;
            }
            // An outer edge lies on the pushed-out outline: along an eave, or up a gable's verge.
            int side = Enumerable.Range(0, n).FirstOrDefault(k => OnSegment(a.Xy, eaves[k], eaves[(k + 1) % n]) && OnSegment(b.Xy, eaves[k], eaves[(k + 1) % n]), -1);
            if (side >= 0) lines.Add(new(a, b, oriented[side].Kind == EdgeKind.Eave ? LineKind.Eave : LineKind.Verge));
        }
        return new RoofShape(planes, gables, lines, sides, oriented, null);
    }

    private static bool OnSegment(Vec2 p, Vec2 a, Vec2 b) =>
        Math.Abs(Vec2.Cross(b - a, p - a)) <= 1e-6 * Math.Max(1, (b - a).Length) && Vec2.Dot(p - a, b - a) >= -1e-9 && Vec2.Dot(p - b, a - b) >= -1e-9;

    private static List<Vec2> Dedupe(IReadOnlyList<Vec2> ring)
    {
        var kept = new List<Vec2>();
        foreach (var p in ring) if (kept.Count == 0 || (p - kept[^1]).Length > 1e-9) kept.Add(p);
        if (kept.Count > 1 && (kept[0] - kept[^1]).Length <= 1e-9) kept.RemoveAt(kept.Count - 1);
        return kept;
    }
}
