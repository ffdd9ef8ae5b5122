namespace Zensaren.PointClouds;

/// <summary>A cloud whose bytes a client sent: read from memory.</summary>
public sealed class BytesSource(string name, byte[] bytes) : IPointSource
{
    public string Name => name;
    public long Length => bytes.Length;
    public Stream Open() => new MemoryStream(bytes, writable: false);
}
