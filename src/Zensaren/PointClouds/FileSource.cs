namespace Zensaren.PointClouds;

/// <summary>A cloud in a file on this machine.</summary>
public sealed class FileSource(string path) : IPointSource
{
    public string Name => Path.GetFileName(path);
    public long Length => new FileInfo(path).Length;
    public Stream Open() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
}
