using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// The building as the analysis sees it: Structure's columns and beams as bars between joints. A
/// column runs from its base to its top; a beam along its span at its top's level, its axis hung
/// half its depth under it by rigid arms; a beam's end on a column's head shares the column's joint,
/// and joints closer than a millimetre are one. A column's foot that stands on no other bar is
/// fixed. Architecture's floors are panels at their top's level, and its walls upright panels from their
/// base to their top along their axis, each as thick as its core layer and of its material.
/// </summary>
public sealed class AnalyticalModel
{
    private const double Near = 1e-3;

    public List<ANode> NodeList { get; } = [];
    public List<AFrame> FrameList { get; } = [];
    public List<AShell> ShellList { get; } = [];
    public IEnumerable<ANode> Nodes => NodeList;
    public IEnumerable<AFrame> Frames => FrameList;
    public IEnumerable<AShell> Shells => ShellList;
    /// <summary>Beam ends that meet a column's joint at another level than their own axis.</summary>
    public int LevelJoins { get; private set; }

    /// <summary>An angle brought into (−180°, 180°].</summary>
    public static double Normalize(double deg)
    {
        var a = deg % 360;
        if (a <= -180) a += 360;
        if (a > 180) a -= 360;
        return a;
    }

    /// <summary>A bar's axis 2 before its rotation: the vertical turned square to the axis, or
    /// for a vertical bar, global y.</summary>
    public static Vec3 Reference(Vec3 axis)
    {
        if (Math.Abs(axis.Z) > 1 - 1e-6) return new Vec3(0, 1, 0);
        return (Vec3.UnitZ - axis * axis.Z).Normalized();
    }

    /// <summary>How far a section's centroid lies from its box's centre: none for the symmetric
    /// sections members have.</summary>
    public static Vec3 CentroidOffset(AFrame f, SectionProperties s) => Vec3.Zero;

    private ANode NodeAt(Vec3 p)
    {
        foreach (var n in NodeList)
            if ((n.At - p).Length < Near) return n;
        var node = new ANode("n" + (NodeList.Count + 1), p);
        NodeList.Add(node);
        return node;
    }

    public static AnalyticalModel Build(IModelView m)
    {
        var model = new AnalyticalModel();
        var feet = new List<ANode>();
        var heads = new HashSet<ANode>();
        foreach (var c in m.OfClass("IfcColumn"))
        {
            var (section, material, height) = Columns.Spec(m, c);
            var at = Place.Point(c);
            var z = Place.Elevation(m, c) + c.Num("baseOffset", 0);
            if (!(height > 0)) continue;
            var i = model.NodeAt(new Vec3(at.X, at.Y, z));
            var j = model.NodeAt(new Vec3(at.X, at.Y, z + height));
            feet.Add(i);
            heads.Add(j);
            model.FrameList.Add(new AFrame
            {
                Id = c.Id, I = i, J = j, RotationDeg = Normalize(c.Num("rotation", 0)),
                Source = new FrameSource(c.Name, c.Id, "column", material, false, new ASection(section.Name, section)),
            });
        }
        foreach (var b in m.OfClass("IfcBeam"))
        {
            if (Beams.Frame(b, m) is not { Empty: false } span) continue;
            var (section, material) = Beams.Spec(m, b);
            var top = Beams.Top(m, b);
            // An arc is taken as eight chords, each a piece of the member.
            int pieces = span.Curve.IsArc ? 8 : 1;
            var down = new Vec3(0, 0, -section.Depth / 2);
            for (int k = 0; k < pieces; k++)
            {
                var a = span.Curve.PointAt((double)k / pieces);
                var e = span.Curve.PointAt((double)(k + 1) / pieces);
                var i = model.NodeAt(new Vec3(a.X, a.Y, top));
                var j = model.NodeAt(new Vec3(e.X, e.Y, top));
                if (heads.Contains(i) && k == 0) model.LevelJoins++;
                if (heads.Contains(j) && k == pieces - 1) model.LevelJoins++;
                model.FrameList.Add(new AFrame
                {
                    Id = pieces == 1 ? b.Id : b.Id + "/" + (k + 1), I = i, J = j, OffI = down, OffJ = down, Piece = k,
                    Source = new FrameSource(b.Name, b.Id, "beam", material, b.Bool("flipped"), new ASection(section.Name, section)),
                });
            }
        }
        foreach (var slab in m.OfClass("IfcSlab"))
        {
            var outline = Slabs.Contour(slab);
            if (outline.Count < 3) continue;
            var top = Slabs.Top(m, slab);
            var bands = LayerSets.BandsOf(m, slab.Id);
            var core = bands?.FirstOrDefault(b => b.Core) ?? bands?.MaxBy(b => b.To - b.From);
            var thickness = core is null ? slab.Num("thickness", 0.2) : core.To - core.From;
            model.ShellList.Add(new AShell([.. outline.Select(p => model.NodeAt(new Vec3(p.X, p.Y, top)))],
                new ShellSource("slab", slab.Id, core?.Material, thickness, slab.Name)));
        }
        foreach (var wall in m.OfClass("IfcWall"))
        {
            var (a, e) = (Walls.Start(wall), Walls.End(wall));
            if ((e - a).Length < Walls.MinLength) continue;
            var z = (Spatial.StoreyOf(m, wall.Id)?.Num("elevation", 0) ?? 0) + wall.Num("baseOffset", 0);
            var top = z + Walls.HeightOf(m, wall);
            var bands = Walls.Section(m, wall);
            var core = bands.Where(b => b.Core).DefaultIfEmpty(bands.MaxBy(b => b.To - b.From)).First();
            model.ShellList.Add(new AShell([model.NodeAt(new Vec3(a.X, a.Y, z)), model.NodeAt(new Vec3(e.X, e.Y, z)), model.NodeAt(new Vec3(e.X, e.Y, top)), model.NodeAt(new Vec3(a.X, a.Y, top))],
                new ShellSource("wall", wall.Id, core.Material is { Length: > 0 } mat ? mat : null, core.To - core.From, wall.Name)));
        }
        // A foot that is no other bar's end stands on the ground, fixed.
        var ends = model.FrameList.Where(f => f.Source.Kind != "column").SelectMany(f => new[] { f.I, f.J })
            .Concat(model.FrameList.Where(f => f.Source.Kind == "column").Select(f => f.J)).ToHashSet();
        foreach (var n in feet.Where(n => !ends.Contains(n)))
            n.Restraints = [true, true, true, true, true, true];
        return model;
    }
}
