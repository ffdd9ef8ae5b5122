/*
 * Combines closed solids by binary space partitioning. Pieces cuts each solid's faces into
 * triangles with their planes, and Node builds a tree from them. Each operation clips the two
 * trees' pieces against each other, with Split sorting pieces by a plane and cutting those it
 * crosses, and Weld joins the surviving pieces into a solid of triangle faces. Inverting a tree
 * makes it stand for the solid's complement, so intersection and difference run as unions of
 * complements. Each operation runs inside Deep, which turns a failure into
 * InvalidOperationException.
 */
namespace Zensaren.Geometry;

/// <summary>
/// The engine's own solid booleans, by binary space partitioning: each solid's faces, cut into
/// convex pieces, build a tree of their planes, and each solid's pieces are clipped against the
/// other's tree. The result is the set of pieces that bound the answer, welded into a solid.
/// </summary>
public sealed class SolidBooleans : ISolidBooleans
{
    /// <summary>Points closer to a plane than this lie on it, in metres.</summary>
    private const double Eps = 1e-7;

    /// <summary>
    /// Intersection is the complement of the union of both complements: a is inverted, the union
    /// steps run with b inverted, and the result is inverted back. The result takes a's tag as its
    /// name.
    /// </summary>
    public Solid? Intersection(Solid a, Solid b) => Deep(() =>
    {
        var na = new Node(Pieces(a));
        var nb = new Node(Pieces(b));
        na.Invert();
        nb.ClipTo(na);
        nb.Invert();
        na.ClipTo(nb);
        nb.ClipTo(na);
        na.Build(nb.All());
        na.Invert();
        return Weld(na.All(), a.Tag);
    });

    /// <summary>
    /// Each cutter is removed in turn as the complement of a's complement united with the cutter,
    /// and the surviving pieces become the next round's polys; with no cutters, a's pieces are
    /// simply welded.
    /// </summary>
    public Solid? Difference(Solid a, IEnumerable<Solid> cutters, string name) => Deep(() =>
    {
        var polys = Pieces(a);
        foreach (Solid c in cutters)
        {
            var na = new Node(polys);
            var nb = new Node(Pieces(c));
            na.Invert();
            na.ClipTo(nb);
            nb.ClipTo(na);
            nb.Invert();
            nb.ClipTo(na);
            nb.Invert();
            na.Build(nb.All());
            na.Invert();
            polys = na.All();
        }
        return Weld(polys, name);
    });

    public Solid? Union(IEnumerable<Solid> solids, string name) => Deep(() =>
    {
        // Polys stays null until the first solid, so an empty sequence gives null; the first
        // solid's pieces are taken as they are.
        List<Poly>? polys = null;
        foreach (Solid s in solids)
        {
            if (polys is null) { polys = Pieces(s); continue; }
            var na = new Node(polys);
            var nb = new Node(Pieces(s));
            // Each tree loses its pieces that lie inside the other solid, and b's surviving pieces
            // are then built into a's tree.
            na.ClipTo(nb);
            nb.ClipTo(na);
            // Clipping b between two inversions removes its pieces that lie on a's faces, so a
            // face the two share is kept only once.
            nb.Invert();
            nb.ClipTo(na);
            nb.Invert();
            na.Build(nb.All());
            polys = na.All();
        }
        return polys is null ? null : Weld(polys, name);
    });

    // The trees recurse as deep as they are tall: a thread of its own gives them the stack.
    private static Solid? Deep(Func<Solid?> work)
    {
        Solid? result = null;
        Exception? failed = null;
        // 256 << 20 bytes gives the thread a 256 MiB stack for the recursion through Node.
        var t = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception e) { failed = e; }
        }, 256 << 20);
        t.Start();
        t.Join();
        // An exception on the worker is stored, then rethrown after Join as
        // InvalidOperationException with the original as the inner exception.
        if (failed is not null) throw new InvalidOperationException("The solids could not be combined: " + failed.Message, failed);
        return result;
    }

    /// <summary>
    /// A plane as a unit normal N and an offset W, holding the points p with N·p = W.
    /// </summary>
    private readonly record struct Plane(Vec3 N, double W)
    {
        public static Plane? Of(Vec3 a, Vec3 b, Vec3 c)
        {
            Vec3 n = Vec3.Cross(b - a, c - a);
            double l = n.Length;
            // A triangle with collinear corners has no plane, so Of gives null and Pieces leaves
            // it out.
            if (l < 1e-14) return null;
            n /= l;
            return new Plane(n, Vec3.Dot(n, a));
        }

        /// <summary>
        /// Negating both N and W keeps the same points but swaps front and back.
        /// </summary>
        public Plane Flipped => new(-N, -W);
    }

    private sealed class Poly(List<Vec3> verts, Plane plane)
    {
        public List<Vec3> Verts = verts;
        public Plane Plane = plane;
        /// <summary>
        /// Reversing the corners keeps the winding in step with the flipped plane.
        /// </summary>
        public void Flip() { Verts.Reverse(); Plane = Plane.Flipped; }
    }

    private static List<Poly> Pieces(Solid s)
    {
        var polys = new List<Poly>();
        foreach (Face f in s.Faces)
            foreach (var (a, b, c) in FaceTriangles.Of(s.Vertices, f))
                if (Plane.Of(s.Vertices[a], s.Vertices[b], s.Vertices[c]) is { } p)
                    polys.Add(new Poly([s.Vertices[a], s.Vertices[b], s.Vertices[c]], p));
        return polys;
    }

    /// <summary>
    /// Front and Back are bits, so OR-ing all the corner classes gives Spanning only when corners
    /// lie on both sides.
    /// </summary>
    private const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;

    private static void Split(Plane plane, Poly poly, List<Poly> coFront, List<Poly> coBack, List<Poly> front, List<Poly> back)
    {
        int kind = Coplanar;
        var types = new int[poly.Verts.Count];
        for (int i = 0; i < poly.Verts.Count; i++)
        {
            double t = Vec3.Dot(plane.N, poly.Verts[i]) - plane.W;
            // A corner within Eps of the plane counts as lying on it.
            types[i] = t < -Eps ? Back : t > Eps ? Front : Coplanar;
            kind |= types[i];
        }
        switch (kind)
        {
            case Coplanar:
                (Vec3.Dot(plane.N, poly.Plane.N) > 0 ? coFront : coBack).Add(poly);
                break;
            case Front: front.Add(poly); break;
            case Back: back.Add(poly); break;
            default:
                var f = new List<Vec3>();
                var b = new List<Vec3>();
                for (int i = 0; i < poly.Verts.Count; i++)
                {
                    int j = (i + 1) % poly.Verts.Count;
                    int ti = types[i], tj = types[j];
                    Vec3 vi = poly.Verts[i], vj = poly.Verts[j];
                    // A corner on the plane goes into both halves, so the halves meet along the
                    // cut.
                    if (ti != Back) f.Add(vi);
                    if (ti != Front) b.Add(vi);
                    if ((ti | tj) == Spanning)
                    {
                        // This is where the edge crosses the plane: with W = 0, a corner 2 in
                        // front and the next 1 behind give t = (0 − 2)/(−3) = 2/3.
                        double t = (plane.W - Vec3.Dot(plane.N, vi)) / Vec3.Dot(plane.N, vj - vi);
                        Vec3 v = vi + (vj - vi) * t;
                        f.Add(v);
                        b.Add(v);
                    }
                }
                // The halves keep the original piece's plane; a half with fewer than three corners
                // is dropped.
                if (f.Count >= 3) front.Add(new Poly(f, poly.Plane));
                if (b.Count >= 3) back.Add(new Poly(b, poly.Plane));
                break;
        }
    }

    private sealed class Node
    {
        /// <summary>
        /// Null only for an empty node; the plane comes from the first piece the node is built with
        /// and is kept on later Builds.
        /// </summary>
        private Plane? _plane;
        private Node? _front, _back;
        private List<Poly> _polys = [];

        public Node(List<Poly> polys) => Build(polys);

        private Node() { }

        /// <summary>
        /// Turns the tree into one for the complement: every piece and plane flips, and the front
        /// and back subtrees swap.
        /// </summary>
        public void Invert()
        {
            foreach (Poly p in _polys) p.Flip();
            if (_plane is { } pl) _plane = pl.Flipped;
            _front?.Invert();
            _back?.Invert();
            (_front, _back) = (_back, _front);
        }

        public List<Poly> ClipPolys(List<Poly> polys)
        {
            // An empty node leaves the pieces as they are.
            if (_plane is not { } plane) return [.. polys];
            var front = new List<Poly>();
            var back = new List<Poly>();
            // Pieces in the plane are sorted to front or back by the way they face.
            foreach (Poly p in polys) Split(plane, p, front, back, front, back);
            front = _front is not null ? _front.ClipPolys(front) : front;
            // Behind a plane with no back subtree lies the solid's inside, so pieces there are
            // dropped; this drop is what clipping removes.
            back = _back is not null ? _back.ClipPolys(back) : [];
            front.AddRange(back);
            return front;
        }

        public void ClipTo(Node other)
        {
            // The node's own pieces are clipped against the whole other tree, and then its
            // subtrees' pieces are.
            _polys = other.ClipPolys(_polys);
            _front?.ClipTo(other);
            _back?.ClipTo(other);
        }

        public List<Poly> All()
        {
            var all = new List<Poly>(_polys);
            if (_front is not null) all.AddRange(_front.All());
            if (_back is not null) all.AddRange(_back.All());
            return all;
        }

        public void Build(List<Poly> polys)
        {
            if (polys.Count == 0) return;
            // A node that already has a plane keeps it, so Build can add pieces to a finished
            // tree, as the operations do with b's survivors.
            _plane ??= polys[0].Plane;
            var front = new List<Poly>();
            var back = new List<Poly>();
            // Pieces in this plane stay at this node whichever way they face.
            foreach (Poly p in polys) Split(_plane.Value, p, _polys, _polys, front, back);
            if (front.Count > 0) (_front ??= new Node()).Build(front);
            if (back.Count > 0) (_back ??= new Node()).Build(back);
        }
    }

    // Pieces back into a solid: equal corners become one vertex, slivers go.
    private static Solid? Weld(List<Poly> polys, string name)
    {
        var index = new Dictionary<(long, long, long), int>();
        var verts = new List<Vec3>();
        int Id(Vec3 v)
        {
            // Corners are matched on a micrometre grid: 0.1234564 m and 0.1234561 m both key to
            // 123456.
            var key = ((long)Math.Round(v.X * 1e6), (long)Math.Round(v.Y * 1e6), (long)Math.Round(v.Z * 1e6));
            if (!index.TryGetValue(key, out int i)) { i = verts.Count; verts.Add(v); index[key] = i; }
            return i;
        }
        var faces = new List<Face>();
        foreach (Poly p in polys)
        {
            var loop = new List<int>();
            foreach (Vec3 v in p.Verts)
            {
                int i = Id(v);
                // Consecutive corners on one grid point count once, and a loop that closes on its
                // start loses the repeat.
                if (loop.Count == 0 || loop[^1] != i) loop.Add(i);
            }
            if (loop.Count > 1 && loop[0] == loop[^1]) loop.RemoveAt(loop.Count - 1);
            // Pieces left with fewer than three corners, or below 1e-12 square metres of area, are
            // slivers and are not kept.
            if (loop.Count < 3) continue;
            var arr = loop.ToArray();
            if (Area(verts, arr) < 1e-12) continue;
            // Faces keep their piece's plane normal and carry no holes.
            faces.Add(new Face(arr, [], p.Plane.N));
        }
        // Null where no face survives, matching the interface's null for an empty result.
        return faces.Count == 0 ? null : new Solid([.. verts], [.. faces], name);
    }

    private static double Area(List<Vec3> v, int[] loop)
    {
        Vec3 s = Vec3.Zero;
        // Summing the fan's cross products gives twice the area vector of a planar loop.
        for (int k = 1; k + 1 < loop.Length; k++) s += Vec3.Cross(v[loop[k]] - v[loop[0]], v[loop[k + 1]] - v[loop[0]]);
        return s.Length / 2;
    }
}
