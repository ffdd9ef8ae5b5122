namespace Zensaren.Geometry;

/// <summary>Solids swept straight up from a plan footprint.</summary>
public static class Prism
{
    /// <summary>The footprint with its holes, from z up by height; null for a footprint with no
    /// area or no height.</summary>
    public static Solid? ExtrudeFootprint(IReadOnlyList<Vec2> outline, IReadOnlyList<IReadOnlyList<Vec2>> holes,
        double z, double height, string name)
    {
        if (outline.Count < 3 || !(height > 1e-12) || Math.Abs(Polygon2.SignedArea(outline)) < 1e-12) return null;
        IReadOnlyList<Vec3> At(IReadOnlyList<Vec2> ring) => [.. ring.Select(p => new Vec3(p.X, p.Y, z))];
        return Extrude(At(outline), [.. holes.Where(h => h.Count >= 3 && Math.Abs(Polygon2.SignedArea(h)) > 1e-12).Select(At)],
            new Vec3(0, 0, height), name);
    }

    /// <summary>The footprint without holes, from z up by height.</summary>
    public static Solid? ExtrudeFootprint(IReadOnlyList<Vec2> outline, double z, double height, string name) =>
        ExtrudeFootprint(outline, [], z, height, name);

    /// <summary>A flat ring with its holes swept along a direction; null where the ring has no area or the
    /// direction runs in its plane.</summary>
    public static Solid? Extrude(IReadOnlyList<Vec3> outer, IReadOnlyList<IReadOnlyList<Vec3>> holes, Vec3 dir, string name)
    {
        static Vec3 Normal(IReadOnlyList<Vec3> r)
        {
            var n = Vec3.Zero;
            for (int i = 0; i < r.Count; i++) n += Vec3.Cross(r[i], r[(i + 1) % r.Count]);
            return n;
        }
        if (outer.Count < 3 || Math.Abs(Vec3.Dot(Normal(outer), dir)) < 1e-12) return null;
        // Each ring runs round the direction the right way: the outline counter-clockwise seen from its end,
        // the holes the other way.
        IReadOnlyList<Vec3> Along(IReadOnlyList<Vec3> r, bool ccw) => Vec3.Dot(Normal(r), dir) > 0 == ccw ? r : [.. r.Reverse()];
        var rings = new List<IReadOnlyList<Vec3>> { Along(outer, true) };
        rings.AddRange(holes.Where(h => h.Count >= 3 && Normal(h).Length > 1e-12).Select(h => Along(h, false)));
        var verts = new List<Vec3>();
        var bottom = new List<int[]>();
        var top = new List<int[]>();
        foreach (var ring in rings)
        {
            bottom.Add([.. ring.Select((p, i) => verts.Count + i)]);
            verts.AddRange(ring);
            top.Add([.. ring.Select((p, i) => verts.Count + i)]);
            verts.AddRange(ring.Select(p => p + dir));
        }
        Vec3[] v = [.. verts];
        var faces = new List<Face>
        {
            Face.Of(v, [.. bottom[0].Reverse()], [.. bottom.Skip(1).Select(l => l.Reverse().ToArray())]),
            Face.Of(v, top[0], [.. top.Skip(1)]),
        };
        for (int r = 0; r < rings.Count; r++)
            for (int i = 0; i < rings[r].Count; i++)
            {
                int j = (i + 1) % rings[r].Count;
                faces.Add(Face.Of(v, [bottom[r][i], bottom[r][j], top[r][j], top[r][i]]));
            }
        return new Solid(v, [.. faces], name);
    }
}
