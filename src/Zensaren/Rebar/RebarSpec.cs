using Zensaren.Geometry;

namespace Zensaren.Rebar;

/// <summary>A bar as it is bent: its shape and the shape's dimensions (metres), its own vertices where the shape
/// is drawn free, its diameter, the hooks at its ends, and how it is turned and mirrored in its view.</summary>
public sealed record RebarSpec(string Shape, Dictionary<string, double> Params, List<Vec2>? Vertices, double Diameter,
    Hook? HookStart, Hook? HookEnd, double Rotation, bool MirrorX, bool MirrorY, double? BendRadius)
{
    /// <summary>A dimension of the shape; 0 where it has none of that name.</summary>
    public double this[string key] => Params.GetValueOrDefault(key);
}
