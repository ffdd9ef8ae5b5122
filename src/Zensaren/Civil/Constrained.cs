using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>
/// A Constrained Delaunay Triangulation: each fixed edge is forced into an
/// existing triangulation by flipping the edges it crosses, and the edges
/// made along the way are then flipped back toward Delaunay by the
/// in-circumcircle criterion, fixed edges excepted.
/// </summary>
internal static class Constrained
{
    /// <summary>Returns a triangulation of <paramref name="pts"/> in which
    /// every constrained segment appears as an edge.</summary>
    public static List<(int A, int B, int C)> Apply(
        IReadOnlyList<Vec3> pts, List<(int A, int B, int C)> input,
        IReadOnlyList<(int A, int B)> constraints)
    {
        // Working buffer: triangles and the directed-edge map beside them.
        var tris = input.Select(t => new[] { t.A, t.B, t.C }).ToList();
        // Each directed edge belongs to one triangle; both directions present means an interior
        // edge, one means a boundary edge.
        var owner = new Dictionary<(int, int), int>(); // directed edge -> triangle
        void RegisterTriangle(int t)
        {
            var v = tris[t];
            owner[(v[0], v[1])] = t; owner[(v[1], v[2])] = t; owner[(v[2], v[0])] = t;
        }
        // Twice the signed plan area; positive when c lies left of a to b.
        double Orientation(int a, int b, int c)
            => (pts[b].X - pts[a].X) * (pts[c].Y - pts[a].Y)
             - (pts[b].Y - pts[a].Y) * (pts[c].X - pts[a].X);
        int OppositeVertex(int t, int u, int v) => tris[t].First(x => x != u && x != v);
        bool HasEdge(int a, int b) => owner.ContainsKey((a, b)) || owner.ContainsKey((b, a));
        // Only proper crossings count: shared endpoints, touching and collinear cases are
        // excluded.
        bool Crosses(int u, int v, int a, int b)
            => u != a && u != b && v != a && v != b
               && Math.Sign(Orientation(a, b, u)) * Math.Sign(Orientation(a, b, v)) < 0
               && Math.Sign(Orientation(u, v, a)) * Math.Sign(Orientation(u, v, b)) < 0;

        // True when d lies strictly inside the circumcircle of a, b, c.
        bool InCircle(int a, int b, int c, int d)
        {
            double ax = pts[a].X - pts[d].X, ay = pts[a].Y - pts[d].Y;
            double bx = pts[b].X - pts[d].X, by = pts[b].Y - pts[d].Y;
            double cx = pts[c].X - pts[d].X, cy = pts[c].Y - pts[d].Y;
            // Positive means inside only for counterclockwise a, b, c; the threshold stops
            // near-cocircular quadrilaterals flipping back and forth.
            return (ax * ax + ay * ay) * (bx * cy - cx * by)
                 - (bx * bx + by * by) * (ax * cy - cx * ay)
                 + (cx * cx + cy * cy) * (ax * by - bx * ay) > 1e-12;
        }

        // Flip the edge u-v shared by two triangles into the opposite diagonal.
        // Refused when the surrounding quadrilateral is not convex.
        (int, int)? TryFlip(int u, int v)
        {
            if (!owner.TryGetValue((u, v), out var t1) || !owner.TryGetValue((v, u), out var t2))
                return null;
            var c = OppositeVertex(t1, u, v);
            var d = OppositeVertex(t2, u, v);
            // Flip only when u and v lie on opposite sides of c-d, that is when the quadrilateral
            // is convex.
            if (!(Orientation(c, d, u) * Orientation(c, d, v) < 0)) return null;
            foreach (var t in new[] { t1, t2 })
            {
                var v2 = tris[t];
                owner.Remove((v2[0], v2[1])); owner.Remove((v2[1], v2[2])); owner.Remove((v2[2], v2[0]));
            }
            // Both triangle slots are reused and keep the winding of the pair they replace.
            tris[t1] = new[] { u, d, c };
            tris[t2] = new[] { d, v, c };
            RegisterTriangle(t1); RegisterTriangle(t2);
            return (c, d);
        }

        for (var t = 0; t < tris.Count; t++) RegisterTriangle(t);

        // Fixed edges. A constraint running through a collinear vertex is
        // split there and each part inserted in turn.
        var fixedEdges = new HashSet<(int, int)>();
        // Edges made by flips that no longer cross the constraint being
        // inserted; they are revisited for the Delaunay criterion afterwards.
        var touched = new List<(int, int)>();
        void InsertConstraint(int start, int end, int depth)
        {
            if (HasEdge(start, end)) { fixedEdges.Add(OrderEdge(start, end)); return; }
            var direction = new Vec2(pts[end].X - pts[start].X, pts[end].Y - pts[start].Y);
            var lengthSquared = direction.X * direction.X + direction.Y * direction.Y;
            // The tolerance scales with length squared because Orientation grows with length times
            // offset; t is the position along the segment.
            var on = Enumerable.Range(0, pts.Count)
                .Where(p => p != start && p != end && Math.Abs(Orientation(start, end, p)) <= 1e-9 * lengthSquared)
                .Select(p => (p, t: ((pts[p].X - pts[start].X) * direction.X + (pts[p].Y - pts[start].Y) * direction.Y) / lengthSquared))
                .Where(x => x.t > 1e-9 && x.t < 1 - 1e-9)
                .OrderBy(x => x.t).Select(x => x.p).FirstOrDefault(-1);
            // Past depth 1000 the segment is inserted unsplit.
            if (on >= 0 && depth < 1000)
            {
                InsertConstraint(start, on, depth + 1);
                InsertConstraint(on, end, depth + 1);
                return;
            }
            // Each undirected edge once: the smaller-first key, or the only direction a boundary
            // edge has.
            var work = new Queue<(int, int)>(owner.Keys
                .Where(e => e.Item1 < e.Item2 || !owner.ContainsKey((e.Item2, e.Item1)))
                .Where(e => Crosses(e.Item1, e.Item2, start, end)));
            for (var guard = 0; work.Count > 0 && guard++ < 100_000;)
            {
                var (x, y) = work.Dequeue();
                if (!HasEdge(x, y)) continue;
                if (!owner.ContainsKey((x, y))) (x, y) = (y, x);
                if (TryFlip(x, y) is { } f)
                {
                    if (Crosses(f.Item1, f.Item2, start, end)) work.Enqueue(f);
                    else touched.Add(f);
                }
                else work.Enqueue((x, y));
            }
            // If the guard ran out before the edge appeared, the constraint is not fixed.
            if (HasEdge(start, end)) fixedEdges.Add(OrderEdge(start, end));
        }

        foreach (var (a, b) in constraints) InsertConstraint(a, b, 0);

        // Restore the Delaunay property: a non-fixed edge whose opposite
        // vertex lies inside the circumcircle is flipped, and the four edges
        // around the new diagonal are revisited.
        var redo = new Stack<(int, int)>(touched);
        for (var guard = 0; redo.Count > 0 && guard++ < 200_000;)
        {
            var (c, d) = redo.Pop();
            if (fixedEdges.Contains(OrderEdge(c, d)) || !owner.TryGetValue((c, d), out var l)
                || !owner.TryGetValue((d, c), out var m))
                continue;
            var e = OppositeVertex(l, c, d);
            var g = OppositeVertex(m, c, d);
            // Flip when g lies inside the circumcircle of c, d, e.
            if (!InCircle(c, d, e, g) || TryFlip(c, d) is null) continue;
            foreach (var (x, y) in new[] { (c, g), (g, d), (d, e), (e, c) }) redo.Push((x, y));
        }

        return tris.Select(x => (x[0], x[1], x[2])).ToList();
    }

    internal static (int, int) OrderEdge(int a, int b) => a < b ? (a, b) : (b, a);
}
