namespace Zensaren.Geometry;

/// <summary>Solids swept straight up from a plan footprint.</summary>
public static class Prism
{
    /// <summary>The footprint without holes, from z up by height.</summary>
    public static Solid? ExtrudeFootprint(IReadOnlyList<Vec2> outline, double z, double height, string name) =>
        ExtrudeFootprint(outline, [], z, height, name);

    /// <summary>The footprint with its holes, from z up by height; null for a footprint with no
    /// area or no height.</summary>
    public static Solid? ExtrudeFootprint(IReadOnlyList<Vec2> outline, IReadOnlyList<IReadOnlyList<Vec2>> holes,
        double z, double height, string name)
    {
        if (outline.Count < 3 || !(height > 1e-12) || Math.Abs(Polygon2.SignedArea(outline)) < 1e-12) return null;
        var rings = new List<Vec2[]> { Polygon2.EnsureCcw(outline).ToArray() };
        foreach (var h in holes)
            if (h.Count >= 3 && Math.Abs(Polygon2.SignedArea(h)) > 1e-12)
                rings.Add([.. Polygon2.EnsureCcw(h).Reverse()]);
        var verts = new List<Vec3>();
        var bottom = new List<int[]>();
        var top = new List<int[]>();
        foreach (var ring in rings)
        {
            bottom.Add([.. ring.Select((p, i) => verts.Count + i)]);
            verts.AddRange(ring.Select(p => new Vec3(p.X, p.Y, z)));
            top.Add([.. ring.Select((p, i) => verts.Count + i)]);
            verts.AddRange(ring.Select(p => new Vec3(p.X, p.Y, z + height)));
        }
        Vec3[] v = [.. verts];
        var faces = new List<Face>
        {
            // The bottom looks down, so its loops run the other way round.
            Face.Of(v, [.. bottom[0].Reverse()], [.. bottom.Skip(1).Select(l => l.Reverse().ToArray())]),
            Face.Of(v, top[0], [.. top.Skip(1)]),
        };
        for (int r = 0; r < rings.Count; r++)
            for (int i = 0; i < rings[r].Length; i++)
            {
                int j = (i + 1) % rings[r].Length;
                faces.Add(Face.Of(v, [bottom[r][i], bottom[r][j], top[r][j], top[r][i]]));
            }
        return new Solid(v, [.. faces], name);
    }

    /// <summary>A polygon in space (with holes) swept along a vector; null where it has no area or
    /// the vector runs in its plane.</summary>
    public static Solid? Extrude(Vec3[] outline, List<Vec3[]> holes, Vec3 by, string name)
    {
        var normal = VecMath.NewellNormal(outline);
        if (outline.Length < 3 || normal.Length < 1e-12 || Math.Abs(Vec3.Dot(normal.Normalized(), by)) < 1e-12) return null;
        // Seen from the way it is swept, the outline runs anticlockwise and the holes clockwise.
        bool along = Vec3.Dot(normal, by) > 0;
        var rings = new List<Vec3[]> { along ? outline : [.. outline.Reverse()] };
        foreach (var h in holes.Where(h => h.Length >= 3))
            rings.Add(Vec3.Dot(VecMath.NewellNormal(h), by) > 0 ? [.. h.Reverse()] : h);
        var verts = new List<Vec3>();
        var bottom = new List<int[]>();
        var top = new List<int[]>();
        foreach (var ring in rings)
        {
            bottom.Add([.. ring.Select((p, i) => verts.Count + i)]);
            verts.AddRange(ring);
            top.Add([.. ring.Select((p, i) => verts.Count + i)]);
            verts.AddRange(ring.Select(p => p + by));
        }
        Vec3[] v = [.. verts];
        var faces = new List<Face>
        {
            Face.Of(v, [.. bottom[0].Reverse()], [.. bottom.Skip(1).Select(l => l.Reverse().ToArray())]),
            Face.Of(v, top[0], [.. top.Skip(1)]),
        };
        for (int r = 0; r < rings.Count; r++)
            for (int i = 0; i < rings[r].Length; i++)
            {
                int j = (i + 1) % rings[r].Length;
                faces.Add(Face.Of(v, [bottom[r][i], bottom[r][j], top[r][j], top[r][i]]));
            }
        return new Solid(v, [.. faces], name);
    }
}
