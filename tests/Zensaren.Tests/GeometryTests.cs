using Zensaren.Geometry;

namespace Zensaren.Tests;

/// The solids the elements are built of: prisms, their volume, and the booleans between them.
public class GeometryTests
{
    static Solid Box(double x, double y, double z, double size, string name = "box") =>
        Prism.ExtrudeFootprint([new(x, y), new(x + size, y), new(x + size, y + size), new(x, y + size)], [], z, size, name)!;

    [Fact]
    public void BooleansOfTwoOverlappingCubesHaveTheRightVolumes()
    {
        var booleans = new SolidBooleans();
        Solid a = Box(0, 0, 0, 2), b = Box(1, 1, 1, 2);
        Assert.Equal(8, Measure.Volume(a), 9);
        Assert.Equal(1, Measure.Volume(booleans.Intersection(a, b)!), 6);
        Assert.Equal(7, Measure.Volume(booleans.Difference(a, [b], "cut")!), 6);
        Assert.Equal(15, Measure.Volume(booleans.Union([a, b], "both")!), 6);
        // Apart, nothing is common; a cutter that swallows the body leaves nothing.
        Assert.Null(booleans.Intersection(a, Box(5, 5, 5, 1)));
        Assert.Null(booleans.Difference(Box(0.5, 0.5, 0.5, 1), [a], "cut"));
    }

    [Fact]
    public void APrismWithAHoleLosesTheHolesVolumeAndItsFacesDrawWhole()
    {
        var ring = new Vec2[] { new(0, 0), new(4, 0), new(4, 4), new(0, 4) };
        var hole = new Vec2[] { new(1, 1), new(1, 3), new(3, 3), new(3, 1) };
        Solid s = Prism.ExtrudeFootprint(ring, [hole], 0, 2, "ring")!;
        Assert.Equal((16 - 4) * 2, Measure.Volume(s), 9);
        // The top face with its hole triangulates to the face's own area.
        double area = FaceTriangles.Of(s.Vertices, s.Faces[1]).Sum(t =>
            Vec3.Cross(s.Vertices[t.B] - s.Vertices[t.A], s.Vertices[t.C] - s.Vertices[t.A]).Length / 2);
        Assert.Equal(12, area, 9);
        Assert.Null(Prism.ExtrudeFootprint(ring, [], 0, 0, "flat"));
    }
}
