namespace Zensaren.Platform;

/// <summary>A symbol as a tag lays it: the project symbol's strokes, in paper mm about its insertion point.</summary>
public sealed record SymbolDrawing(string Id, SymbolDef Def);
