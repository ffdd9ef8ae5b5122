using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// What a pitched roof is framed and fitted with: wall plates on the eaves, rafters up each plane at
/// their spacing (trimmed round the roof windows), a ridge beam on each ridge and a hip rafter on
/// each hip; gutters along the eaves; snow guards above them where the roof takes them.
/// </summary>
public static class RoofParts
{
    /// <summary>One timber member: its section, its job, its truss (-1 for none), its run and its body.</summary>
    public sealed record Member(double Width, double Depth, string Role, int Truss, Vec3 A, Vec3 B, Vec3 Up)
    {
        public double Length => (B - A).Length;
        public double Volume => Width * Depth * Length;
        public Solid? Body(string tag) => Beam(A, B, Width, Depth, Up, tag);
    }

    /// <summary>A gutter run along an eave: its ends, its length and the way out from the roof.</summary>
    public sealed record Gutter(Vec3 A, Vec3 B, Vec2 Out)
    {
        public double Length => (B - A).Length;
    }

    public static List<Member> Framing(Roof.Resolved r, RoofShape shape, IReadOnlyList<RoofOpenings.Placed> openings)
    {
        var members = new List<Member>();
        if (!r.Framed) return members;
        var (w, d) = r.Rafter;
        double plateZ = r.PlateZ, spacing = Math.Max(0.3, r.Roof.NumOrNull("rafterSpacing") ?? 0.8);
        int n = shape.Outline.Count;
        for (int i = 0; i < n; i++)
        {
            if (shape.Rules[i].Kind != EdgeKind.Eave) continue;
            Vec2 a = shape.Outline[i], b = shape.Outline[(i + 1) % n];
            members.Add(new(Roof.WallPlate.Thickness, Roof.WallPlate.Depth, "plate", -1, new(a.X, a.Y, plateZ), new(b.X, b.Y, plateZ), Vec3.UnitZ));
        }
        foreach (var (plane, k) in shape.Planes.Select((p, k) => (p, k)))
        {
            var normal = VecMath.NewellNormal(plane.Points).Normalized();
            var up = new Vec2(-normal.X, -normal.Y).Normalized();
            if (up.Length < 1e-9) continue;
            var across = up.Perp;
            var ring = plane.Points.Select(p => p.Xy).ToList();
            double lo = ring.Min(p => Vec2.Dot(p, across)), hi = ring.Max(p => Vec2.Dot(p, across));
            for (double s = lo + w / 2; s <= hi - w / 2 + 1e-9; s += spacing)
            {
                // The rafter's run: where the line up the slope at s crosses the plane.
                var (from, to) = Cross(ring, across, s, up);
                if (to - from < 0.1) continue;
                Vec2 p0 = across * s + up * from, p1 = across * s + up * to;
                // A rafter stops short of a roof window it would run through: the lower piece only.
                foreach (var o in openings.Where(o => o.Host.PlaneIndex == k))
                {
                    var hole = o.Hole.Select(q => q.Xy).ToList();
                    double h0 = hole.Min(q => Vec2.Dot(q, across)), h1 = hole.Max(q => Vec2.Dot(q, across));
                    if (s + w / 2 > h0 && s - w / 2 < h1) p1 = across * s + up * Math.Min(to, hole.Min(q => Vec2.Dot(q, up)));
                }
                if ((p1 - p0).Length < 0.1) continue;
                members.Add(new(w, d, "rafter", -1, new(p0.X, p0.Y, plane.ZAt(p0)), new(p1.X, p1.Y, plane.ZAt(p1)), normal));
            }
        }
        foreach (var line in shape.Lines.Where(l => l.Kind is LineKind.Ridge or LineKind.Hip))
            members.Add(line.Kind == LineKind.Ridge
                ? new(Roof.RidgeBeam.Thickness, Roof.RidgeBeam.Depth, "ridge", -1, line.A - Vec3.UnitZ * Roof.RidgeBeam.Depth, line.B - Vec3.UnitZ * Roof.RidgeBeam.Depth, Vec3.UnitZ)
                : new(Roof.HipRafter.Thickness, Roof.HipRafter.Depth, "hip", -1, line.A, line.B, Vec3.UnitZ));
        return members;
    }

    /// <summary>Where the line across*s + up*t enters and leaves the ring.</summary>
    private static (double, double) Cross(List<Vec2> ring, Vec2 across, double s, Vec2 up)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < ring.Count; i++)
        {
            Vec2 a = ring[i], b = ring[(i + 1) % ring.Count];
            double sa = Vec2.Dot(a, across) - s, sb = Vec2.Dot(b, across) - s;
            if ((sa > 0) == (sb > 0) || Math.Abs(sa - sb) < 1e-12) continue;
            var p = a + (b - a) * (sa / (sa - sb));
            lo = Math.Min(lo, Vec2.Dot(p, up)); hi = Math.Max(hi, Vec2.Dot(p, up));
        }
        return lo <= hi ? (lo, hi) : (0, 0);
    }

    public static List<Gutter> Gutters(Roof.Resolved r, RoofShape shape)
    {
        var gutters = new List<Gutter>();
        foreach (var line in shape.Lines.Where(l => l.Kind == LineKind.Eave))
        {
            var d = (line.B - line.A).Xy.Normalized();
            // The edge of the outline the eave runs along, to read its gutter setting.
            int edge = Enumerable.Range(0, shape.Outline.Count).FirstOrDefault(k =>
                Vec2.Dot((shape.Outline[(k + 1) % shape.Outline.Count] - shape.Outline[k]).Normalized(), d) > 1 - 1e-6
                && Vec2.Dot(line.A.Xy - shape.Outline[k], d.Perp) < 0, -1);
            if (edge >= 0 && r.Roof.Attrs["edges"] is System.Text.Json.Nodes.JsonArray edges && edge < edges.Count && edges[edge]?["gutter"] is System.Text.Json.Nodes.JsonValue g && g.TryGetValue<bool>(out var on) && !on) continue;
            gutters.Add(new Gutter(line.A, line.B, d.Perp * -1));
        }
        return gutters;
    }

    /// <summary>A snow guard on each eave plane, half a metre up the slope from the eave, where the roof takes them.</summary>
    public static List<(Vec3, Vec3)> SnowGuards(Roof.Resolved r, RoofShape shape, IReadOnlyList<RoofOpenings.Placed> openings)
    {
        var guards = new List<(Vec3, Vec3)>();
        if (r.Roof.Str("snowGuards") != "True") return guards;
        foreach (var line in shape.Lines.Where(l => l.Kind == LineKind.Eave))
        {
            var plane = shape.Planes.FirstOrDefault(p => p.Points.Any(q => (q - line.A).Length < 1e-6) && p.Points.Any(q => (q - line.B).Length < 1e-6));
            if (plane is null) continue;
            var inward = (line.B - line.A).Xy.Normalized().Perp * (0.5 * Math.Cos(plane.Pitch * Math.PI / 180));
            Vec2 a = line.A.Xy + inward, b = line.B.Xy + inward;
            guards.Add((new(a.X, a.Y, plane.ZAt(a) + r.Thickness), new(b.X, b.Y, plane.ZAt(b) + r.Thickness)));
        }
        return guards;
    }

    public static string RoleLabel(string role) => role switch
    {
        "plate" => "Wall plate", "ridge" => "Ridge beam", "hip" => "Hip rafter", "valley" => "Valley rafter", "purlin" => "Purlin",
        "trimmer" => "Trimmer", "collar" => "Collar tie", "topChord" => "Top chord", "bottomChord" => "Bottom chord", "web" => "Truss web",
        _ => "Rafter",
    };

    /// <summary>A round tube from a to b, as an octagon swept along it.</summary>
    public static Solid? Tube(Vec3 a, Vec3 b, double radius, double start, string tag)
    {
        var axis = b - a;
        if (axis.Length < 1e-9) return null;
        var dir = axis.Normalized();
        var u = Vec3.Cross(dir, Math.Abs(dir.Z) < 0.9 ? Vec3.UnitZ : new Vec3(1, 0, 0)).Normalized();
        var v = Vec3.Cross(dir, u);
        var ring = Enumerable.Range(0, 8).Select(k => a + u * (radius * Math.Cos(start + k * Math.PI / 4)) + v * (radius * Math.Sin(start + k * Math.PI / 4))).ToArray();
        return Prism.Extrude(ring, [], axis, tag);
    }

    /// <summary>A beam from a to b of that width and depth, its depth along up (squared to the run).</summary>
    public static Solid? Beam(Vec3 a, Vec3 b, double width, double depth, Vec3 up, string tag)
    {
        var axis = b - a;
        if (axis.Length < 1e-9) return null;
        var dir = axis.Normalized();
        var side = Vec3.Cross(up, dir).Normalized();
        if (side.Length < 1e-9) side = Vec3.Cross(Vec3.UnitZ, dir).Normalized();
        var top = Vec3.Cross(dir, side).Normalized();
        Vec3 o = a - side * (width / 2);
        var section = new[] { o, o + side * width, o + side * width + top * depth, o + top * depth };
        return Prism.Extrude(section, [], axis, tag);
    }
}
