/*
 * Cuts a planar face, with or without holes, into triangles of its own vertex indices. Of projects
 * the face onto the coordinate plane its Newell normal leans towards most and turns the outer ring
 * counter-clockwise. It then splices each hole into that ring through a bridge that Visible
 * checks, and hands the single ring to the ear clipper Clip. Area gives every orientation test its
 * sign.
 */
namespace Zensaren.Geometry;

/// <summary>Planar faces with holes cut into triangles, for drawing and for the booleans.</summary>
public static class FaceTriangles
{
    /// <summary>The face's triangles as vertex index triples, turning as its outer loop does.</summary>
    public static List<(int A, int B, int C)> Of(Vec3[] v, Face f)
    {
        // A bare triangle needs no projection; its indices come back in loop order.
        if (f.Outer.Length == 3 && f.Holes.Length == 0) return [(f.Outer[0], f.Outer[1], f.Outer[2])];
        // Seen along the face's normal, the loops become plan rings.
        Vec3 n = Normal(v, f.Outer);
        // The dropped axis is the normal's largest component, so the projection shrinks the face
        // least; for a normal (0.2, -0.9, 0.3) Y is dropped.
        int drop = Math.Abs(n.X) > Math.Abs(n.Y) ? (Math.Abs(n.X) > Math.Abs(n.Z) ? 0 : 2) : (Math.Abs(n.Y) > Math.Abs(n.Z) ? 1 : 2);
        // Where that component is negative, the two kept coordinates are swapped, mirroring the
        // projection, so a loop counter-clockwise seen along the normal stays counter-clockwise in
        // plan.
        bool flip = (drop == 0 ? n.X : drop == 1 ? n.Y : n.Z) < 0;
        Vec2 P(int i) => drop switch
        {
            0 => flip ? new(v[i].Z, v[i].Y) : new(v[i].Y, v[i].Z),
            1 => flip ? new(v[i].X, v[i].Z) : new(v[i].Z, v[i].X),
            _ => flip ? new(v[i].Y, v[i].X) : new(v[i].X, v[i].Y),
        };
        // Each hole is joined to the outer loop by a bridge to its nearest visible corner.
        var ring = f.Outer.ToList();
        // The ear clipper only takes corners turning left, so the outer ring must run
        // counter-clockwise in plan.
        if (Area(ring, P) < 0) ring.Reverse();
        // Holes are spliced starting with the one reaching furthest right, and the ring searched
        // for later bridges includes the corners of holes already spliced.
        foreach (var hole in f.Holes.OrderByDescending(h => h.Max(i => P(i).X)))
        {
            var h = hole.ToList();
            // Holes run clockwise, so once spliced in, their inside lies outside the ring.
            if (Area(h, P) > 0) h.Reverse();
            // The hole's rightmost corner is the hole's end of the bridge.
            int hi = h.IndexOf(h.MaxBy(i => P(i).X));
            Vec2 hp = P(h[hi]);
            int best = -1;
            double bestD = double.MaxValue;
            for (int k = 0; k < ring.Count; k++)
            {
                double d = (P(ring[k]) - hp).Length;
                // The nearest ring corner whose bridge crosses no ring edge is chosen.
                if (d < bestD && Visible(ring, P, hp, P(ring[k]))) { bestD = d; best = k; }
            }
            // With no visible corner, the nearest corner is used regardless.
            if (best < 0) best = ring.IndexOf(ring.MinBy(i => (P(i) - hp).Length));
            var bridged = new List<int>(ring.Count + h.Count + 2);
            // The ring is cut open after corner best, the hole is walked once round from hi back
            // to hi, and the ring resumes at best, so both bridge ends appear twice: a ring of 4
            // with a hole of 4 becomes 10 indices.
            bridged.AddRange(ring.Take(best + 1));
            for (int k = 0; k <= h.Count; k++) bridged.Add(h[(hi + k) % h.Count]);
            bridged.AddRange(ring.Skip(best));
            ring = bridged;
        }
        return Clip(ring, P);
    }

    /// <summary>The loop's unit normal by Newell's method.</summary>
    public static Vec3 Normal(Vec3[] v, IReadOnlyList<int> loop) => VecMath.NewellNormal([.. loop.Select(i => v[i])]).Normalized();

    private static double Area(List<int> ring, Func<int, Vec2> p)
    {
        double a = 0;
        // Shoelace sum: for (0,0), (1,0), (0,1) the crosses are 0, 1 and 0, giving +0.5, positive
        // for counter-clockwise.
        for (int i = 0; i < ring.Count; i++) a += Vec2.Cross(p(ring[i]), p(ring[(i + 1) % ring.Count]));
        return a / 2;
    }

    private static bool Visible(List<int> ring, Func<int, Vec2> p, Vec2 a, Vec2 b)
    {
        for (int i = 0; i < ring.Count; i++)
        {
            Vec2 c = p(ring[i]), d = p(ring[(i + 1) % ring.Count]);
            // Edges ending at the bridge's ring corner always touch it and are not counted as
            // crossings.
            if ((c - b).Length < 1e-12 || (d - b).Length < 1e-12) continue;
            double d1 = Vec2.Cross(b - a, c - a), d2 = Vec2.Cross(b - a, d - a);
            double d3 = Vec2.Cross(d - c, a - c), d4 = Vec2.Cross(d - c, b - c);
            // Only a proper crossing blocks: each segment's ends lie strictly on opposite sides of
            // the other, so touching or collinear edges let the bridge through.
            if (d1 * d2 < 0 && d3 * d4 < 0) return false;
        }
        return true;
    }

    // Ear clipping over a counter-clockwise ring; what cannot be clipped cleanly is fanned.
    private static List<(int, int, int)> Clip(List<int> ring, Func<int, Vec2> p)
    {
        var tris = new List<(int, int, int)>();
        var r = new List<int>(ring);
        int guard = 0;
        // Each pass removes one corner or returns, so the ring shrinks every time; the guard caps
        // the number of passes at 100000.
        while (r.Count > 3 && guard++ < 100000)
        {
            bool cut = false;
            for (int i = 0; i < r.Count; i++)
            {
                int a = r[(i + r.Count - 1) % r.Count], b = r[i], c = r[(i + 1) % r.Count];
                Vec2 pa = p(a), pb = p(b), pc = p(c);
                double turn = Vec2.Cross(pb - pa, pc - pb);
                // Reflex and flat corners cannot be ears.
                if (turn <= 1e-15) continue;
                bool empty = true;
                foreach (int k in r)
                {
                    if (k == a || k == b || k == c) continue;
                    Vec2 q = p(k);
                    // A point at a corner's position, such as the second copy of a bridge end,
                    // does not block the ear.
                    if ((q - pa).Length < 1e-12 || (q - pb).Length < 1e-12 || (q - pc).Length < 1e-12) continue;
                    // A point inside the triangle or on its edges stops the ear.
                    if (Vec2.Cross(pb - pa, q - pa) >= 0 && Vec2.Cross(pc - pb, q - pb) >= 0 && Vec2.Cross(pa - pc, q - pc) >= 0)
                    { empty = false; break; }
                }
                if (!empty) continue;
                tris.Add((a, b, c));
                r.RemoveAt(i);
                cut = true;
                break;
            }
            if (!cut)
            {
                // A degenerate remainder (collinear or touching corners): drop a flat corner, or fan the rest.
                int flat = Enumerable.Range(0, r.Count).FirstOrDefault(i =>
                    Math.Abs(Vec2.Cross(p(r[i]) - p(r[(i + r.Count - 1) % r.Count]), p(r[(i + 1) % r.Count]) - p(r[i]))) <= 1e-15, -1);
                if (flat >= 0) { r.RemoveAt(flat); continue; }
                // Fanning from the first corner triangulates whatever is left in one go.
                for (int k = 1; k + 1 < r.Count; k++) tris.Add((r[0], r[k], r[k + 1]));
                return tris;
            }
        }
        // The last three corners become a triangle only where they turn left, so a flat remainder
        // adds nothing.
        if (r.Count == 3 && Vec2.Cross(p(r[1]) - p(r[0]), p(r[2]) - p(r[1])) > 1e-15) tris.Add((r[0], r[1], r[2]));
        return tris;
    }
}
