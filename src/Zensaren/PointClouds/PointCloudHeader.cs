namespace Zensaren.PointClouds;

/// <summary>What a cloud file says of itself before its points are read.</summary>
public sealed class PointCloudHeader
{
    /// <summary>The format as the user is shown it, e.g. "E57 1.0, 2 scans".</summary>
    public required string Format { get; init; }
    /// <summary>The points the file holds, when it says.</summary>
    public long? Count { get; init; }
    public bool HasColor { get; init; }
    public bool HasIntensity { get; init; }
    public bool HasClassification { get; init; }
    /// <summary>The coordinate system, as "EPSG:n", and the file's own text of it.</summary>
    public string? Crs { get; init; }
    public string? CrsText { get; init; }
    /// <summary>The unit of the coordinates, one of PointCloudLinks.Units.</summary>
    public string? Units { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    /// <summary>Min x, y, z then max x, y, z, when the file says.</summary>
    public double[]? Bounds { get; init; }
    /// <summary>The coordinates' resolution on each axis, when the file stores them scaled.</summary>
    public double[]? Precision { get; init; }
}
