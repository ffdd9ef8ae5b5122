using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A plane that cuts a swept body: what lies on the side its normal points to goes.</summary>
public sealed record IfcClip(Vec3 Point, Vec3 Normal);
