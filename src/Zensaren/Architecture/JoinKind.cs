namespace Zensaren.Architecture;

/// <summary>How two path elements meet: end to end (L), an end on the other's path (T), or path across
/// path (X).</summary>
public enum JoinKind { L, T, X }
