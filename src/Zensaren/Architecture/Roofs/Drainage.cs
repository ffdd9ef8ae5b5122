using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// A roof's gutters and downpipes: a gutter channel hung outside each eave, an outlet at its start,
/// and from each outlet a downpipe that runs back under the eave to the wall and down to the ground.
/// </summary>
public static class Drainage
{
    /// <summary>How the gutters are made: box or half-round, their width, whether their ends are capped.</summary>
    public sealed record Spec(bool Box, double Width, bool Ends)
    {
        public static Spec Of(Entity roof) => new(roof.Str("gutterProfile") == "box", roof.NumOrNull("gutterWidth") ?? (roof.Str("gutterProfile") == "box" ? 0.15 : 0.125), true);
    }

    /// <summary>The ground's level: the lowest storey's.</summary>
    public static double GroundAt(IModelView m, IServices? services = null) =>
        Spatial.Storeys(m).Select(s => s.Num("elevation")).DefaultIfEmpty(0).Min();

    /// <summary>Every outlet: its gutter, where along it (0 to 1), and what it is led into (null: its own downpipe).</summary>
    public static List<(int, double, object?)> Outlets(IModelView m, Roof.Resolved r, IReadOnlyList<RoofParts.Gutter> gutters) =>
        [.. gutters.Select((g, i) => (i, g.Length > 12 ? 0.5 : 0.02, (object?)null))];

    /// <summary>The gutter's channel, a little under the eave and out from it.</summary>
    public static List<Solid> Gutter(RoofParts.Gutter g, Spec spec, IReadOnlyList<double> fractions, string tag)
    {
        var outward = new Vec3(g.Out.X, g.Out.Y, 0);
        var a = g.A + outward * 0.01 - Vec3.UnitZ * 0.1;
        return RoofParts.Beam(a + outward * (spec.Width / 2), g.B + outward * (spec.Width / 2 + 0.01) - Vec3.UnitZ * 0.1, spec.Width, 0.08, Vec3.UnitZ, tag) is { } s ? [s] : [];
    }

    public static Vec3 OutletAt(RoofParts.Gutter g, double fraction, IReadOnlyList<double> all, Spec spec) =>
        g.A + (g.B - g.A) * fraction + new Vec3(g.Out.X, g.Out.Y, 0) * (0.01 + spec.Width / 2) - Vec3.UnitZ * 0.1;

    /// <summary>How far the outlet stands out from the wall's face.</summary>
    public static double OutFromWall(Roof.Resolved r, RoofParts.Gutter g, Spec spec) =>
        r.Rules.Where(x => x.Kind == EdgeKind.Eave).Select(x => x.Overhang).DefaultIfEmpty(0.5).Max() + spec.Width / 2;

    /// <summary>How far back towards the wall the pipe is led under the eave: to 5 cm off its face.</summary>
    public static double DefaultRoute(double fromWall) => Math.Max(0, fromWall - 0.05);

    /// <summary>The pipe's centre line: down from the outlet, back under the eave, and down to the ground.</summary>
    public static List<Vec3> Chain(Vec3 outlet, Vec2 outward, double back, double ground, bool straight, double diameter)
    {
        var line = new List<Vec3> { outlet, outlet - Vec3.UnitZ * 0.15 };
        var under = outlet - new Vec3(outward.X, outward.Y, 0) * back - Vec3.UnitZ * 0.45;
        if (!straight && back > diameter) line.Add(under);
        var last = line[^1];
        if (last.Z - ground > 1e-6) line.Add(new Vec3(last.X, last.Y, ground));
        return line;
    }

    public static List<Solid> PipeSolids(List<Vec3> line, double diameter, string tag) =>
        [.. line.Zip(line.Skip(1)).Select(s => RoofParts.Tube(s.First, s.Second, diameter / 2, 0, tag)).OfType<Solid>()];

    public static GeometryPart PipePart(string name, string color, Solid solid, string key, List<Vec3> line) =>
        new(name, color, solid, null, key) { Properties = [("Length", LengthOf(line).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))] };

    public static double? BuiltLength(GeometryPart part) =>
        part.Properties?.FirstOrDefault(p => p.Name == "Length").Value is { } v && double.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

    public static double LengthOf(List<Vec3> line) => line.Zip(line.Skip(1)).Sum(s => (s.Second - s.First).Length);
}
