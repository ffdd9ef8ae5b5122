using System.Globalization;

namespace Zensaren.Mesh;

/// <summary>The axis change, bounds and number text the mesh writers share.</summary>
public static class MeshMath
{
    /// <summary>A Z-up point (x east, y north) as glTF's Y-up one: north goes to -Z.</summary>
    public static (double X, double Y, double Z) ToYUp(double x, double y, double z) => (x, z, -y);

    /// <summary>Each component's least and greatest value over xyz triples.</summary>
    public static (float[] Min, float[] Max) Bounds(float[] xyz)
    {
        float[] min = [float.MaxValue, float.MaxValue, float.MaxValue], max = [float.MinValue, float.MinValue, float.MinValue];
        for (int i = 0; i + 2 < xyz.Length; i += 3)
            for (int k = 0; k < 3; k++) { min[k] = Math.Min(min[k], xyz[i + k]); max[k] = Math.Max(max[k], xyz[i + k]); }
        return xyz.Length < 3 ? ([0, 0, 0], [0, 0, 0]) : (min, max);
    }

    /// <summary>A number as invariant text, in its shortest form.</summary>
    public static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    public static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
}
