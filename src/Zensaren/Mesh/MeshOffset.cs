namespace Zensaren.Mesh;

/// <summary>Where the scene's origin stands on the map: easting, northing and height, in metres.</summary>
public readonly record struct MeshOffset(double East, double North, double Orthometric);
