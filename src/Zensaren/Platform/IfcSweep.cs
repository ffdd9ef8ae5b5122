using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A profile swept straight: its outline and holes in its own x, y, the origin it starts at, the
/// axis it runs along, the direction its x takes, how far it runs, and the section it was made from.</summary>
public sealed record IfcSweep(IReadOnlyList<Vec2> Profile, IReadOnlyList<IReadOnlyList<Vec2>> Holes, Vec3 Origin,
    Vec3 Axis, Vec3 XDir, double Depth, Section? Parametric = null);
