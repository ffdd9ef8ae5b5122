namespace Zensaren.Architecture;

/// <summary>How a joined end is cut: square to the axis, or on the mitre line.</summary>
public enum EndCut { Square, Mitre }
