namespace Zensaren.Drafting.Cad;

/// <summary>Plane angle sums the drafted shapes need.</summary>
public static class Geo
{
    /// <summary>An angle (radians) folded into [0, 2π).</summary>
    public static double NormAngle(double rad) => (rad % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
}
