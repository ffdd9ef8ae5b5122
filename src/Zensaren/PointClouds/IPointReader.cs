namespace Zensaren.PointClouds;

/// <summary>A cloud file's reader: what its header says, and its points in batches. Read may be
/// called again, each time from the first point (the indexer goes through a big file three times).</summary>
public interface IPointReader
{
    PointCloudHeader Header { get; }
    IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default);
}
