namespace Zensaren.Architecture;

/// <summary>Where on its path an element is joined: at its start, its end, or along it.</summary>
public enum Connection { Start, End, Path }
