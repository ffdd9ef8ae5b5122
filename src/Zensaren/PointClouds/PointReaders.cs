namespace Zensaren.PointClouds;

/// <summary>Picks the reader of a cloud file by what its first bytes say, not by its name, so a
/// file sent with another name or none is still read.</summary>
public static class PointReaders
{
    public static IPointReader Open(IPointSource source)
    {
        var magic = new byte[8];
        using (var s = source.Open())
            s.ReadAtLeast(magic, magic.Length, false);
        if (magic.AsSpan().SequenceEqual("ASTM-E57"u8)) return new E57Reader(source);
        throw new PointCloudException($"{source.Name} is not a point cloud Zensaren reads (an E57 file).");
    }
}
