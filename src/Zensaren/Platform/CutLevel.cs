namespace Zensaren.Platform;

/// <summary>Where an element stands in the order of what cuts what: its level, and whether one was
/// reached for it at all.</summary>
public readonly record struct CutLevel(int Level, bool Reached);
