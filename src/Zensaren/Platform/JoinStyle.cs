namespace Zensaren.Platform;

/// <summary>How two path elements meet at a corner: the standard one (the element whose core ranks
/// higher runs through, the relating one on a tie), a butt (the related one runs through), or a mitre
/// (both stop on the line that halves the corner).</summary>
public enum JoinStyle { Standard, Butt, Mitre }
