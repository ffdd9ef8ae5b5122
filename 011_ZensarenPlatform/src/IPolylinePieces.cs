namespace Zensaren.Platform;

/// <summary>An element that can be split and trimmed as an open polyline.</summary>
public interface IPolylinePieces;
