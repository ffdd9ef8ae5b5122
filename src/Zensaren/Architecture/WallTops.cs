using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// The wall top under abutting roofs. The underside of the roofs over a wall is sampled along the wall
/// axis, combined with the plan-aligned roof profile and an imported wall's own stored profile (the
/// pointwise minimum), and linear between stations.
public static class WallTops
{
    public const string TopProfileKey = "topProfile";

    /// The cap's (x along the wall in m, height above the base in m) profile, x increasing, or null when
    /// nothing cuts the wall. An imported wall's result is capped at its height.
    public static List<(double X, double H)>? Profile(Entity wall, RoofTop.WallAxis w, IModelView m, IServices? services)
    {
        List<(double X, double H)>? result = RoofTop.Profile(wall, w, m);
        List<Tri> tris = Bodies(wall, m, services);
        if (tris.Count != 0)
        {
            List<(double, double)>? under = Underside(tris, w);
            // The roof-derived profile and the sampled underside are combined by pointwise
            // minimum. Either side may be null, and then the other is kept.
            result = under == null ? result : (result == null ? under : Merge(result, under));
        }
        List<(double, double)>? own = Own(wall, w);
        if (own != null)
        {
            result = result == null ? own : Merge(result, own);
        }
        // Only walls carrying an "imported" attribute are capped at the axis height.
        return result != null && wall.Attrs["imported"] != null ? Capped(result, w.Height) : result;
    }

    /// The profile as the stored JSON array form ([[x, h], ...], rounded to 1e-6).
    public static JsonArray ProfileJson(IEnumerable<(double X, double H)> p) =>
        new(p.Select(q => new JsonArray(Math.Round(q.X, 6), Math.Round(q.H, 6))).ToArray());

    /// The imported wall's own profile (stored as wall-local x, so the shift to the axis frame is -start),
    /// or null where absent, malformed, or on an arc.
    private static List<(double X, double H)>? Own(Entity wall, RoofTop.WallAxis w)
    {
        if (wall.Attrs[TopProfileKey] is not JsonArray arr || arr.Count < 2 || PathCurve.Of(wall).IsArc)
        {
            return null;
        }
        // The stored x values are measured from the wall start. The shift re-bases them onto the
        // axis origin w.A projected onto the wall direction.
        double shift = Vec2.Dot(w.A - Walls.Start(wall), w.Dir);
        var pts = new List<(double X, double H)>();
        foreach (JsonNode? n in arr)
        {
            // Entries that are not numeric pairs are skipped silently. Fewer than two usable
            // points gives null.
            if (n is JsonArray pair && pair.Count >= 2 && (double?)pair[0] is double x && (double?)pair[1] is double h)
            {
                pts.Add((x - shift, h));
            }
        }
        return pts.Count < 2 ? null : pts;
    }

    /// The imported wall's profile cut at the height its own body reaches, or null when the whole profile
    /// lies at that height.
    private static List<(double X, double H)>? Capped(List<(double X, double H)> p, double h)
    {
        if (p.All(q => q.H <= h + 1e-9))
        {
            return p;
        }
        var capped = new List<(double X, double H)>();
        for (int i = 0; i < p.Count; i++)
        {
            // Interpolate a crossing point only where consecutive heights lie on opposite sides of
            // the cap and the segment has real width. A vertical step has no single crossing, so
            // its points are just clamped.
            if (i > 0 && (p[i - 1].H - h) * (p[i].H - h) < 0 && p[i].X - p[i - 1].X > 1e-12)
            {
                capped.Add((p[i - 1].X + (p[i].X - p[i - 1].X) * (h - p[i - 1].H) / (p[i].H - p[i - 1].H), h));
            }
            capped.Add((p[i].X, Math.Min(p[i].H, h)));
        }
        // A profile that ends up flat at the cap height says nothing beyond the wall's own top, so
        // it collapses to null, as the doc comment states.
        return capped.All(q => Math.Abs(q.H - h) < 1e-6) ? null : Simplify(capped);
    }

    private static List<Tri> Bodies(Entity wall, IModelView m, IServices? services)
    {
        string mode = wall.Str("roofTop") ?? "auto";
        if (mode == "none" || services is null)
        {
            return new List<Tri>();
        }
        IEnumerable<Entity> roofs;
        if (mode == "attach")
        {
            List<Entity>? picked = (wall.Attrs["roofIds"] as JsonArray)?.Select(x => (string?)x).OfType<string>().Select(m.Get).OfType<Entity>().ToList();
            // When no listed id resolves, the wall attaches to every roof in the model.
            roofs = picked is { Count: > 0 } ? picked : m.OfClass("IfcRoof");
        }
        else
        {
            roofs = RoofTop.RoofsOver(wall.Id, m);
        }
        var res = new List<Tri>();
        foreach (Entity t in roofs)
        {
            // Walls, including this wall itself, are never sampled as a roof underside.
            if (t.Class == "IfcWall" || t.Id == wall.Id)
            {
                continue;
            }
            // In attach mode, a flat parametric roof without a stored body is left out of the
            // sampled bodies.
            if (t.Class == "IfcRoof" && !StoredBodies.Has(t) && Roof.Resolve(t, m) is { Flat: true } && mode == "attach")
            {
                continue;
            }
            res.AddRange(TrianglesOf(t, m, services));
        }
        return res;
    }

    /// Triangles per host, memoized by revision.
    private static readonly RevisionCache<List<Tri>> Cache = new();

    private static List<Tri> TrianglesOf(Entity t, IModelView m, IServices services) =>
        Cache.Get(t, m, v => Triangles(t, v, services));

    /// The fresh, uncached triangulation: every non-vertical triangle of the host's solids, with its plan
    /// bounds and whether it faces down. The stored body wins over the producer mesh.
    private static List<Tri> Triangles(Entity t, IModelView m, IServices services)
    {
        // When a stored body exists, it is used instead of the class's registered producer. With
        // neither, the host contributes no triangles.
        GeometryProducer? producer = StoredBodies.Has(t)
            ? StoredBodies.Geometry
            : services.Get<IGeometryProducers>()?.Geometry(t.Class);
        var tris = new List<Tri>();
        foreach (GeometryPart part in producer?.Invoke(t, m, services)?.Parts ?? Array.Empty<GeometryPart>())
        {
            Vec3[] v = part.Solid.Vertices;
            foreach ((int a, int b, int c) in Measure.Triangles(part.Solid))
            {
                Vec3 a0 = v[a], b0 = v[b], c0 = v[c];
                Vec3 n = Vec3.Cross(b0 - a0, c0 - a0);
                double nz = n.Z;
                // Vertical faces have no height over a plan point, and their zero-area projection
                // would divide by zero in ZAt.
                if (Math.Abs(nz) < 1e-12)
                {
                    continue;
                }
                tris.Add(new Tri(a0, b0, c0, Math.Min(a0.X, Math.Min(b0.X, c0.X)), Math.Max(a0.X, Math.Max(b0.X, c0.X)),
                    Math.Min(a0.Y, Math.Min(b0.Y, c0.Y)), Math.Max(a0.Y, Math.Max(b0.Y, c0.Y)), nz < 0));
            }
        }
        return tris;
    }

    /// The height of the triangle's plane over the plan point, or null outside the triangle's projection.
    private static double? ZAt(Tri t, Vec2 p)
    {
        Vec2 ab = t.B.Xy - t.A.Xy;
        Vec2 ac = t.C.Xy - t.A.Xy;
        double det = Vec2.Cross(ab, ac);
        if (Math.Abs(det) < 1e-14)
        {
            return null;
        }
        Vec2 ap = p - t.A.Xy;
        double s = Vec2.Cross(ap, ac) / det;
        double r = Vec2.Cross(ab, ap) / det;
        // The barycentric tests allow a 1e-9 margin, so points on shared triangle edges are not
        // lost between neighbours.
        if (s < -1e-9 || r < -1e-9 || s + r > 1.000000001)
        {
            return null;
        }
        return t.A.Z + s * (t.B.Z - t.A.Z) + r * (t.C.Z - t.A.Z);
    }

    /// The lowest downward-facing roof surface above the wall base, sampled along the axis (the wall top
    /// where nothing is above), with jumps bisected to a vertical step. Null when nothing cuts the wall.
    private static List<(double X, double H)>? Underside(List<Tri> tris, RoofTop.WallAxis w)
    {
        double len = w.Length;
        double top = w.Height;
        if (len < 1e-6)
        {
            return null;
        }
        double x0 = Math.Min(w.A.X, w.B.X) - 1e-6, x1 = Math.Max(w.A.X, w.B.X) + 1e-6;
        double y0 = Math.Min(w.A.Y, w.B.Y) - 1e-6, y1 = Math.Max(w.A.Y, w.B.Y) + 1e-6;
        // The plan box of the axis is widened by 1e-6 so that walls along x or y still overlap
        // triangles touching them. Only downward faces can be a roof underside.
        List<Tri> near = tris.Where(t => t.Down && t.X1 >= x0 && t.X0 <= x1 && t.Y1 >= y0 && t.Y0 <= y1).ToList();
        if (near.Count == 0)
        {
            return null;
        }

        double? At(double u)
        {
            Vec2 p = w.A + w.Dir * u;
            double best = double.PositiveInfinity;
            foreach (Tri t in near)
            {
                if (p.X < t.X0 || p.X > t.X1 || p.Y < t.Y0 || p.Y > t.Y1)
                {
                    continue;
                }
                // Only surfaces above the base count, and the lowest one wins. A roof face at or
                // below the base never lowers the top to zero.
                if (ZAt(t, p) is double z && z > w.Base + 1e-6 && z < best)
                {
                    best = z;
                }
            }
            return double.IsPositiveInfinity(best) ? null : best - w.Base;
        }

        // The station spacing is len/200, clamped to 2–10 cm. A 4 m wall gets 0.02 m stations (201
        // samples), and a 30 m wall gets 0.1 m stations.
        double step = Math.Clamp(len / 200, 0.02, 0.1);
        // The 1e-9 stops floating error from adding an extra station when len is an exact multiple
        // of step.
        int count = Math.Max(1, (int)Math.Ceiling(len / step - 1e-9));
        var samples = new List<(double X, double H)>();
        for (int i = 0; i <= count; i++)
        {
            // The last station is clamped to len, so the final sample sits exactly on the wall end
            // even when len/step is not whole.
            double u = Math.Min(len, i * step);
            samples.Add((u, At(u) ?? top));
        }
        var res = new List<(double X, double H)> { samples[0] };
        for (int i = 1; i < samples.Count; i++)
        {
            (double X, double H) prev = samples[i - 1];
            (double X, double H) cur = samples[i];
            // A jump bigger than max(0.1, 2.5 × step) cannot come from a sloped plane between two
            // stations, so it is treated as a roof edge. With step 0.05 the threshold is 0.125 m.
            if (Math.Abs(cur.H - prev.H) > Math.Max(0.1, 2.5 * step))
            {
                double lo = prev.X, hi = cur.X, hLo = prev.H, hHi = cur.H;
                // Bisection keeps the side whose height the midpoint matches more closely. It
                // stops after 12 halvings or once the bracket is under 1 mm, so a 0.1 m gap ends
                // near 0.02 mm.
                for (int k = 0; k < 12 && hi - lo > 0.001; k++)
                {
                    double mid = (lo + hi) / 2;
                    double hm = At(mid) ?? top;
                    if (Math.Abs(hm - hLo) <= Math.Abs(hm - hHi))
                    {
                        lo = mid;
                        hLo = hm;
                    }
                    else
                    {
                        hi = mid;
                        hHi = hm;
                    }
                }
                double edge = (lo + hi) / 2;
                // The edge gets two points at the same x, the low-side and the high-side height,
                // so the profile shows a vertical step there rather than a slope across the sample
                // gap.
                res.Add((edge, hLo));
                res.Add((edge, hHi));
            }
            res.Add(cur);
        }
        return res.All(q => Math.Abs(q.H - top) < 1e-6) ? null : Simplify(res);
    }

    /// The profile's height at u, held constant beyond its ends.
    private static double Eval(List<(double X, double H)> p, double u)
    {
        if (u <= p[0].X)
        {
            return p[0].H;
        }
        if (u >= p[p.Count - 1].X)
        {
            return p[p.Count - 1].H;
        }
        for (int i = 0; i + 1 < p.Count; i++)
        {
            (double X, double H) a = p[i];
            (double X, double H) b = p[i + 1];
            // Zero-width segments are the vertical steps and are skipped. A u landing exactly on a
            // step takes the first matching segment, that is the height before the step.
            if (b.X - a.X < 1e-12 || u < a.X || u > b.X)
            {
                continue;
            }
            return a.H + (b.H - a.H) * (u - a.X) / (b.X - a.X);
        }
        return p[p.Count - 1].H;
    }

    /// The pointwise minimum of two profiles, with a vertical step where the minimum jumps.
    private static List<(double X, double H)> Merge(List<(double X, double H)> a, List<(double X, double H)> b)
    {
        // Breakpoints are the union of both profiles' x values plus every crossing, so the minimum
        // is exact as a piecewise-linear function between them.
        var xs = new SortedSet<double>(a.Select(p => p.X).Concat(b.Select(p => p.X)));
        for (int i = 0; i + 1 < a.Count; i++)
        {
            for (int j = 0; j + 1 < b.Count; j++)
            {
                (double X, double H) a0 = a[i], a1 = a[i + 1], b0 = b[j], b1 = b[j + 1];
                if (a1.X - a0.X < 1e-9 || b1.X - b0.X < 1e-9)
                {
                    continue;
                }
                double lo = Math.Max(a0.X, b0.X);
                double hi = Math.Min(a1.X, b1.X);
                if (hi - lo < 1e-9)
                {
                    continue;
                }
                double sa = (a1.H - a0.H) / (a1.X - a0.X);
                double sb = (b1.H - b0.H) / (b1.X - b0.X);
                if (Math.Abs(sa - sb) < 1e-12)
                {
                    continue;
                }
                // This is where the two segment lines cross. It is added only strictly inside
                // their common span, so the minimum switches owner at a vertex.
                double x = (b0.H - sb * b0.X - (a0.H - sa * a0.X)) / (sa - sb);
                if (x > lo + 1e-9 && x < hi - 1e-9)
                {
                    xs.Add(x);
                }
            }
        }
        var res = new List<(double X, double H)>();
        foreach (double x in xs)
        {
            // The minimum is probed 1e-7 either side of each breakpoint. A difference over 1 mm
            // becomes a vertical step of two points at the same x.
            double before = Math.Min(Eval(a, x - 1e-7), Eval(b, x - 1e-7));
            double after = Math.Min(Eval(a, x + 1e-7), Eval(b, x + 1e-7));
            if (Math.Abs(before - after) > 0.001)
            {
                res.Add((x, before));
                res.Add((x, after));
            }
            else
            {
                res.Add((x, Math.Min(Eval(a, x), Eval(b, x))));
            }
        }
        return Simplify(res);
    }

    /// Drops duplicate points and points within 0.5 mm of the line through their neighbours.
    private static List<(double X, double H)> Simplify(List<(double X, double H)> p)
    {
        var res = new List<(double X, double H)>();
        foreach ((double X, double H) q in p)
        {
            if (res.Count > 0 && Math.Abs(res[res.Count - 1].X - q.X) < 1e-9 && Math.Abs(res[res.Count - 1].H - q.H) < 1e-9)
            {
                continue;
            }
            // The loop pops back repeatedly, so a run of collinear points collapses into one
            // segment. The tolerance is 0.5 mm measured perpendicular to the chord.
            while (res.Count >= 2 && Deviation(res[res.Count - 2], res[res.Count - 1], q) < 0.0005)
            {
                res.RemoveAt(res.Count - 1);
            }
            res.Add(q);
        }
        return res;
    }

    /// The distance of b from the segment a-c.
    private static double Deviation((double X, double H) a, (double X, double H) b, (double X, double H) c)
    {
        double dx = c.X - a.X;
        double dh = c.H - a.H;
        double len2 = dx * dx + dh * dh;
        // When a and c coincide, for example at both ends of a step, the distance is taken from
        // the point itself.
        if (len2 < 1e-18)
        {
            return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.H - a.H) * (b.H - a.H));
        }
        double t = Math.Clamp(((b.X - a.X) * dx + (b.H - a.H) * dh) / len2, 0, 1);
        double ex = a.X + dx * t - b.X;
        double eh = a.H + dh * t - b.H;
        return Math.Sqrt(ex * ex + eh * eh);
    }

    private sealed record Tri(Vec3 A, Vec3 B, Vec3 C, double X0, double X1, double Y0, double Y1, bool Down);
}
