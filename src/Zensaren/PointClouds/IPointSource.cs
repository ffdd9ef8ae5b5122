namespace Zensaren.PointClouds;

/// <summary>Where a cloud's file is read from: a file on this machine, or bytes a client sent.
/// Each Open gives a fresh seekable stream, so a reader can go through the file more than once.</summary>
public interface IPointSource
{
    /// <summary>The file's name, for messages and for the link's name.</summary>
    string Name { get; }
    long Length { get; }
    Stream Open();
}
