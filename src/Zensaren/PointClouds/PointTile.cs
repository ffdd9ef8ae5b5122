namespace Zensaren.PointClouds;

/// <summary>One node's points as a client draws them: placed positions (x, y, z a point), colours
/// packed 0xRRGGBB, and intensity in the low word with the class above it.</summary>
public sealed record PointTile(string LinkId, string Node, float[] Pos, int[] Rgb, int[] Data);
