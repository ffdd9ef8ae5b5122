using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// The products of an IFC file as an import reads them: where each stands (its placements walked to the
/// world), the storey that holds it, its material and type, and its body read as prisms, each extrusion one.
/// </summary>
public sealed class IfcProducts(StepFile f)
{
    private readonly (double Length, double Angle) units = IfcModel.ProjectUnits(f);
    private readonly Dictionary<int, Frame> placed = [];

    /// <summary>The storey, material and type's names of each product, by its id.</summary>
    private readonly Dictionary<int, StepEntity> storeyOf = Relations(f, "IFCRELCONTAINEDINSPATIALSTRUCTURE", 4, 5);
    private readonly Dictionary<int, StepEntity> materialOf = Relations(f, "IFCRELASSOCIATESMATERIAL", 4, 5);
    private readonly Dictionary<int, StepEntity> typeOf = Relations(f, "IFCRELDEFINESBYTYPE", 4, 5);

    public StepEntity? StoreyOf(StepEntity product) => storeyOf.GetValueOrDefault(product.Id);

    public string? MaterialOf(StepEntity product) => materialOf.GetValueOrDefault(product.Id) is { } m
        ? m.Type == "IFCMATERIAL" ? m[0] as string
        : (m[2] as List<object>)?.Select(f.Get).FirstOrDefault(c => c?.Type == "IFCMATERIALCONSTITUENT") is { } c ? f.Get(c[2])?[0] as string : m[0] as string
        : null;

    public string? TypeNameOf(StepEntity product) => typeOf.GetValueOrDefault(product.Id)?[2] as string;

    /// <summary>A storey's elevation in metres.</summary>
    public double Elevation(StepEntity storey) => IfcModel.Num(storey[9]) * units.Length;

    /// <summary>The prisms the product's body is made of, or why it is not read as prisms.</summary>
    public (List<ShapePrism> Prisms, string? Note) Prisms(StepEntity product)
    {
        var prisms = new List<ShapePrism>();
        var world = Placement(product[5]);
        foreach (var rep in (f.Get(product[6])?[2] as List<object> ?? []).Select(f.Get).OfType<StepEntity>())
        {
            if (rep[1] as string != "Body") continue;
            foreach (var item in (rep[3] as List<object> ?? []).Select(f.Get).OfType<StepEntity>())
            {
                var solid = item;
                // A clipped sweep is read as the sweep: the planes only trim its ends.
                while (solid.Type is "IFCBOOLEANCLIPPINGRESULT" or "IFCBOOLEANRESULT" && f.Get(solid[1]) is { } first) solid = first;
                if (solid.Type == "IFCFACETEDBREP")
                {
                    if (Brep(solid, world, product.Type is "IFCBEAM" or "IFCMEMBER") is not { } brepPrism) return ([], "its body is a boundary that is not a prism");
                    prisms.Add(brepPrism);
                    continue;
                }
                if (solid.Type != "IFCEXTRUDEDAREASOLID") return ([], $"its body is {solid.Type.ToLowerInvariant()[3..]}, not an extrusion");
                if (Extrusion(solid, world) is not { } prism) return ([], "its profile is not one that is read");
                prisms.Add(prism);
            }
        }
        return prisms.Count > 0 ? (prisms, null) : ([], "it has no body");
    }

    /// <summary>An extrusion in the world: its profile placed, and its direction times its depth.</summary>
    private ShapePrism? Extrusion(StepEntity e, Frame world)
    {
        if (f.Get(e[0]) is not { } profile || Profile(profile) is not ({ } outer, { } holes)) return null;
        var at = Compose(world, Axis3(f.Get(e[1])));
        var dir = Vector(f.Get(e[2])).Normalized();
        double depth = IfcModel.Num(e[3]) * units.Length;
        Vec3 P(Vec2 p) => at.Origin + at.X * p.X + at.Y * p.Y;
        return new ShapePrism([.. outer.Select(P)], [.. holes.Select(h => (IReadOnlyList<Vec3>)[.. h.Select(P)])],
            (at.X * dir.X + at.Y * dir.Y + at.Z * dir.Z) * depth, "extrusion");
    }

    /// <summary>A faceted boundary that is a prism: two faces of n corners, one the other moved by the sweep,
    /// and n four-cornered faces between them; null where it is not one. A box is a prism three ways: a beam's
    /// is read lying along its length, anything else's standing.</summary>
    private ShapePrism? Brep(StepEntity brep, Frame world, bool lying)
    {
        var faces = new List<List<Vec3>>();
        foreach (var face in (f.Get(brep[0])?[0] as List<object> ?? []).Select(f.Get))
        {
            var bounds = face?[0] as List<object> ?? [];
            if (bounds.Count != 1 || f.Get(f.Get(bounds[0])?[0]) is not { Type: "IFCPOLYLOOP" } loop) return null;
            faces.Add([.. (loop[0] as List<object> ?? []).Select(p => Point3(f.Get(p))).Select(p => world.Origin + world.X * p.X + world.Y * p.Y + world.Z * p.Z)]);
        }
        int n = faces.Count - 2;
        if (n < 3 || faces.Count(x => x.Count == 4) < n) return null;
        var caps = faces.Where(x => x.Count == n).ToList();
        ShapePrism? best = null;
        double score = double.MinValue;
        foreach (var a in caps)
            foreach (var b in caps)
            {
                var v = Centroid(b) - Centroid(a);
                if (ReferenceEquals(a, b) || v.Length < 1e-9 || !a.All(p => b.Any(q => (p + v - q).Length < 1e-6))) continue;
                double up = Math.Abs(v.Z) / v.Length, s = lying ? v.Length * (1 - up) : up;
                if (s > score + 1e-9) (best, score) = (new ShapePrism(a, [], v, "brep"), s);
            }
        return best;

        static Vec3 Centroid(List<Vec3> pts) => pts.Aggregate(default(Vec3), (s, p) => s + p) * (1.0 / pts.Count);
    }

    /// <summary>A profile's outline and holes in metres: a rectangle, a circle (64 sides), a closed polyline.</summary>
    private (List<Vec2> Outer, List<List<Vec2>> Holes)? Profile(StepEntity p)
    {
        double u = units.Length;
        List<Vec2>? outer = p.Type switch
        {
            "IFCRECTANGLEPROFILEDEF" => Box(IfcModel.Num(p[3]) * u, IfcModel.Num(p[4]) * u),
            "IFCCIRCLEPROFILEDEF" => [.. ViewMark.Circle(default, IfcModel.Num(p[3]) * u, 64)],
            "IFCARBITRARYCLOSEDPROFILEDEF" or "IFCARBITRARYPROFILEDEFWITHVOIDS" => Curve(f.Get(p[2])),
            _ => null,
        };
        if (outer is not { Count: >= 3 }) return null;
        var holes = p.Type == "IFCARBITRARYPROFILEDEFWITHVOIDS"
            ? (p[3] as List<object> ?? []).Select(h => Curve(f.Get(h))).OfType<List<Vec2>>().ToList() : [];
        // A parametric profile stands on its own 2D placement.
        if (p.Type is "IFCRECTANGLEPROFILEDEF" or "IFCCIRCLEPROFILEDEF" && f.Get(p[2]) is { } place)
        {
            var o = Point2(f.Get(place[0]));
            var x = f.Get(place[1]) is { } d ? Vector(d) : new Vec3(1, 0, 0);
            double n = Math.Max(1e-12, Math.Sqrt(x.X * x.X + x.Y * x.Y));
            var (ux, uy) = (new Vec2(x.X / n, x.Y / n), new Vec2(-x.Y / n, x.X / n));
            outer = [.. outer.Select(q => o + ux * q.X + uy * q.Y)];
        }
        return (outer, holes);

        static List<Vec2> Box(double w, double d) => [new(-w / 2, -d / 2), new(w / 2, -d / 2), new(w / 2, d / 2), new(-w / 2, d / 2)];
    }

    /// <summary>A closed polyline's corners, the closing repeat dropped.</summary>
    private List<Vec2>? Curve(StepEntity? c)
    {
        if (c?.Type != "IFCPOLYLINE") return null;
        var pts = (c[0] as List<object> ?? []).Select(p => Point2(f.Get(p))).ToList();
        if (pts.Count > 1 && (pts[0] - pts[^1]).Length < 1e-9) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    /// <summary>Where a placement puts the product in the world, its chain of placements walked.</summary>
    private Frame Placement(object? r)
    {
        if (f.Get(r) is not { Type: "IFCLOCALPLACEMENT" } p) return Frame.AtZ(0);
        if (placed.TryGetValue(p.Id, out var done)) return done;
        placed[p.Id] = Frame.AtZ(0);                   // a placement that loops back stands at the origin
        return placed[p.Id] = Compose(Placement(p[0]), Axis3(f.Get(p[1])));
    }

    /// <summary>An IfcAxis2Placement3D as a frame: its location, its Z and its X made square to it.</summary>
    private Frame Axis3(StepEntity? a)
    {
        if (a is null) return Frame.AtZ(0);
        var o = Point3(f.Get(a[0]));
        var z = f.Get(a[1]) is { } zd ? Vector(zd).Normalized() : Vec3.UnitZ;
        var x0 = f.Get(a[2]) is { } xd ? Vector(xd) : Math.Abs(z.X) > 0.999 ? Vec3.UnitZ : new Vec3(1, 0, 0);
        var x = (x0 - z * Vec3.Dot(x0, z)).Normalized();
        return new Frame(o, x, Vec3.Cross(z, x), z);
    }

    /// <summary>A frame placed in another: the inner one's origin and axes in the outer's world.</summary>
    private static Frame Compose(Frame outer, Frame inner)
    {
        Vec3 Turn(Vec3 d) => outer.X * d.X + outer.Y * d.Y + outer.Z * d.Z;
        return new Frame(outer.Origin + Turn(inner.Origin), Turn(inner.X), Turn(inner.Y), Turn(inner.Z));
    }

    private Vec3 Point3(StepEntity? p) =>
        p?[0] is List<object> c ? new Vec3(Coord(c, 0), Coord(c, 1), Coord(c, 2)) * units.Length : default;

    private Vec2 Point2(StepEntity? p) =>
        p?[0] is List<object> c ? new Vec2(Coord(c, 0), Coord(c, 1)) * units.Length : default;

    private static Vec3 Vector(StepEntity d) =>
        d[0] is List<object> c ? new Vec3(Coord(c, 0), Coord(c, 1), Coord(c, 2)) : Vec3.UnitZ;

    private static double Coord(List<object> c, int i) => i < c.Count ? IfcModel.Num(c[i]) : 0;

    /// <summary>Each related product's id to the relating entity of a relation of that type.</summary>
    private static Dictionary<int, StepEntity> Relations(StepFile f, string type, int related, int relating)
    {
        var map = new Dictionary<int, StepEntity>();
        foreach (var r in f.OfType(type))
            if (f.Get(r[relating]) is { } target)
                foreach (var p in r[related] as List<object> ?? [])
                    if (p is StepRef s) map.TryAdd(s.Id, target);
        return map;
    }
}
