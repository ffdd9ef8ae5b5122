namespace Zensaren.PointClouds;

/// <summary>A cloud file that cannot be read, with a message the user is shown as it is.</summary>
public sealed class PointCloudException(string message) : Exception(message);
