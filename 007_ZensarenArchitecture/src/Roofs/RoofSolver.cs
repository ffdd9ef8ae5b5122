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

    /// <summary>Barrel vaults are not solved here: the problem says so.</summary>
    public static string? BarrelProblem(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, double? rise) =>
        "A barrel vault is not solved in this build.";

    public static RoofShape SolveBarrel(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, double? rise, double step) =>
        throw new ArgumentException(BarrelProblem(outline, rules, rise));

    /// <summary>The roof's planes, gables and lines from z = 0 at the plates.</summary>
    public static RoofShape Solve(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, Mansard? mansard)
    {
        if (Problem(outline, rules) is { } problem) throw new ArgumentException(problem);
        if (mansard is not null) throw new ArgumentException("A mansard is not solved in this build.");
        var (sides, oriented) = Orient(outline, rules);
        int n = sides.Count;
        var eaves = OffsetEdges(sides, [.. oriented.Select(r => r.Overhang)]);
        var eave = Enumerable.Range(0, n).Where(i => oriented[i].Kind == EdgeKind.Eave).ToList();
        // The height of eave i's plane over a plan point: its pitch times how far in from the eave line.
        double H(int i, Vec2 p) => Math.Tan(oriented[i].Pitch * Math.PI / 180) * Vec2.Dot(p - sides[i], (sides[(i + 1) % n] - sides[i]).Normalized().Perp);
        double Low(Vec2 p) => eave.Min(i => H(i, p));
        var planes = new List<RoofShape.Plane>();
        foreach (int i in eave)
        {
            IReadOnlyList<Vec2> region = eaves;
            foreach (int j in eave.Where(j => j != i)) region = Polygon2.ClipHalf(region, p => H(j, p) - H(i, p));
            if (region.Count >= 3 && Math.Abs(Polygon2.SignedArea(region)) > 1e-6)
                planes.Add(new RoofShape.Plane([.. Dedupe(region).Select(p => new Vec3(p.X, p.Y, H(i, p)))], oriented[i].Pitch));
        }
        // The gables: under the roof, over each gable edge at the plates.
        var gables = new List<(string, Vec3[])>();
        for (int i = 0; i < n; i++)
        {
            if (oriented[i].Kind != EdgeKind.Gable) continue;
            Vec2 a = sides[i], b = sides[(i + 1) % n];
            var ts = new SortedSet<double> { 0, 1 };
            foreach (int j in eave)
                foreach (int k in eave.Where(k => k > j))
                {
                    double fa = H(j, a) - H(k, a), fb = H(j, b) - H(k, b);
                    if (Math.Abs(fa - fb) > 1e-12 && fa / (fa - fb) is var t && t > 1e-9 && t < 1 - 1e-9) ts.Add(t);
                }
            var top = ts.Reverse().Select(t => a + (b - a) * t).Select(p => new Vec3(p.X, p.Y, Low(p))).Where(p => p.Z > 1e-9);
            var face = new List<Vec3> { new(a.X, a.Y, 0), new(b.X, b.Y, 0) };
            face.AddRange(top);
            if (face.Count >= 3) gables.Add(($"gable:{i}", [.. face]));
        }
        // The lines: the planes' edges, shared ones a ridge (level) or a hip, the others on the outline.
        var lines = new List<RoofShape.Line>();
        var edges = planes.SelectMany(p => p.Points.Select((a, k) => (A: a, B: p.Points[(k + 1) % p.Points.Count]))).ToList();
        foreach (var (a, b) in edges)
        {
            if ((b - a).Length < 1e-6) continue;
            bool shared = edges.Any(e => (e.A - b).Length < 1e-6 && (e.B - a).Length < 1e-6);
            if (shared)
            {
                if (Compare(a, b) < 0) lines.Add(new(a, b, Math.Abs(a.Z - b.Z) < 1e-6 ? LineKind.Ridge : LineKind.Hip));
                continue;
            }
            // An outer edge lies on the pushed-out outline: along an eave, or up a gable's verge.
            int side = Enumerable.Range(0, n).FirstOrDefault(k => OnSegment(a.Xy, eaves[k], eaves[(k + 1) % n]) && OnSegment(b.Xy, eaves[k], eaves[(k + 1) % n]), -1);
            if (side >= 0) lines.Add(new(a, b, oriented[side].Kind == EdgeKind.Eave ? LineKind.Eave : LineKind.Verge));
        }
        return new RoofShape(planes, gables, lines, sides, oriented, null);
    }

    private static int Compare(Vec3 a, Vec3 b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.Z.CompareTo(b.Z);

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
