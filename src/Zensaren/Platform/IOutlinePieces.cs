namespace Zensaren.Platform;

/// <summary>An element whose closed outline can be split and trimmed.</summary>
public interface IOutlinePieces;
