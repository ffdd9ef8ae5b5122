using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A door's or window's hole in its wall: the ends of its frame along the wall's face, the
/// frame's corners, its height and sill (metres), the storey it stands on and the door or window that fills it.</summary>
public sealed record WallOpening(Vec3 Left, Vec3 Right, IEnumerable<Vec3> Corners, double Height, double Sill, string? StoreyId, string? FillId = null);
