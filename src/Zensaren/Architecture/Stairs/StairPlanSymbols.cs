namespace Zensaren.Architecture.Stairs;

/// <summary>What a stair's plan symbol shows: riser numbers, UP, its label; how the part above the cut
/// draws (<c>dashed</c>, <c>hidden</c>, <c>whole</c>) and the cut's break (<c>zigzag</c>, <c>straight</c>, <c>none</c>).</summary>
public sealed record StairPlanSymbols(bool Numbers, bool Up, bool Label, string AboveCut, string Break);
