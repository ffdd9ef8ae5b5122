using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A plan path and the station its start stands at.</summary>
public sealed record FollowedPath(IReadOnlyList<Vec2> Path, double StationStart);
