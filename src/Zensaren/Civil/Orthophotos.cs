using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// <summary>Orthophotos: aerial pictures laid on the plan over four corners ("corners").</summary>
public static class Orthophotos
{
    public const string Class = "ZensarenOrthophoto";

    public static IReadOnlyList<Vec2>? Corners(Entity o) => PointLists.Xy(o.Attrs["corners"]) is { Count: > 0 } c ? c : null;
}
