using System.Runtime.CompilerServices;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>
/// The faces of a view's solids that look at the viewer within the depth it sees, each with the
/// cells (convex pieces, in view coordinates) it shows. Each solid hides only its own back: a face
/// that looks at the viewer shows whole, what another solid hides of it is not worked out.
/// </summary>
public sealed class ViewFaces(ViewFrame frame, IReadOnlyList<(Solid Solid, int Owner)> solids, bool cut, double depth)
{
    public ViewFrame Frame { get; } = frame;

    /// <summary>A face of the solid passed in as <see cref="Owner"/>: the way it looks and its loops in space.</summary>
    public sealed record Face(int Owner, Vec3 Normal, IReadOnlyList<Vec3[]> Loops);

    /// <summary>A face as the view sees it: its loops in view coordinates.</summary>
    public sealed record Seen(Face Face, IEnumerable<Vec2[]> View);

    /// <summary>What a view's faces show, kept between drawings of one scene.</summary>
    public sealed class VisibilityCache
    {
        private readonly ConditionalWeakTable<ViewFaces, List<(Seen, List<Vec2[]>)>> _shown = new();

        /// <summary>The cache as it holds for the scene.</summary>
        public VisibilityCache For(ViewFaces scene) => this;

        internal List<(Seen, List<Vec2[]>)> Of(ViewFaces scene) => _shown.GetValue(scene, s => s.Shown());
    }

    /// <summary>The faces that look at the viewer and that <paramref name="wanted"/> keeps, with their cells.</summary>
    public List<(Seen Seen, List<Vec2[]> Cells)> VisibleAll(Func<Seen, bool> wanted, VisibilityCache cache) =>
        [.. cache.Of(this).Where(f => wanted(f.Item1))];

    private List<(Seen, List<Vec2[]>)> Shown()
    {
        var shown = new List<(Seen, List<Vec2[]>)>();
        foreach (var (solid, owner) in solids)
            foreach (var f in solid.Faces)
            {
                if (Vec3.Dot(f.Normal, Frame.Dir) > -1e-9) continue;
                var cells = new List<Vec2[]>();
                foreach (var (a, b, c) in FaceTriangles.Of(solid.Vertices, f))
                {
                    var kept = Clip([solid.Vertices[a], solid.Vertices[b], solid.Vertices[c]]);
                    if (kept.Count >= 3) cells.Add([.. kept.Select(Frame.Map)]);
                }
                if (cells.Count == 0) continue;
                var loops = f.Holes.Prepend(f.Outer).Select(l => l.Select(i => solid.Vertices[i]).ToArray()).ToList();
                shown.Add((new Seen(new Face(owner, f.Normal, loops), loops.Select(l => l.Select(Frame.Map).ToArray())), cells));
            }
        return shown;
    }

    /// <summary>The part of a convex polygon between the view's plane (where it cuts) and its depth.</summary>
    private List<Vec3> Clip(List<Vec3> poly)
    {
        foreach (var (bound, beyond) in new[] { (cut ? 0 : double.NegativeInfinity, true), (depth, false) })
        {
            if (double.IsInfinity(bound) || poly.Count == 0) continue;
            double Inside(Vec3 p) => beyond ? Frame.Depth(p) - bound : bound - Frame.Depth(p);
            var next = new List<Vec3>();
            for (int i = 0; i < poly.Count; i++)
            {
                Vec3 p = poly[i], q = poly[(i + 1) % poly.Count];
                double fp = Inside(p), fq = Inside(q);
                if (fp >= 0) next.Add(p);
                if ((fp >= 0) != (fq >= 0)) next.Add(p + (q - p) * (fp / (fp - fq)));
            }
            poly = next;
        }
        return poly;
    }
}
