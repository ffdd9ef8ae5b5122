namespace Zensaren.PointClouds;

/// <summary>A batch of points as a reader gives them: world coordinates, colour 0-255 (or 16-bit),
/// intensity 0-65535 and class. A reader fills one batch again and again, so a batch is used
/// before the next is asked for.</summary>
public sealed class PointBatch(int capacity)
{
    public readonly double[] X = new double[capacity], Y = new double[capacity], Z = new double[capacity];
    public readonly ushort[] R = new ushort[capacity], G = new ushort[capacity], B = new ushort[capacity];
    public readonly ushort[] Intensity = new ushort[capacity];
    public readonly byte[] Class = new byte[capacity];

    public int Count { get; set; }
    public bool Full => Count == X.Length;

    public void Add(double x, double y, double z, ushort r, ushort g, ushort b, ushort intensity, byte cls)
    {
        int i = Count++;
        X[i] = x; Y[i] = y; Z[i] = z; R[i] = r; G[i] = g; B[i] = b; Intensity[i] = intensity; Class[i] = cls;
    }
}
