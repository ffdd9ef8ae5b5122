namespace Zensaren.Platform;

/// <summary>One piece of an element split along its path: the element it became, and the stretch of the old
/// path it holds (metres from its start).</summary>
public sealed record PathPiece(string Id, double S0, double S1);
