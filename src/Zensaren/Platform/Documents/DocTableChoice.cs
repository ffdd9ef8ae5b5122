namespace Zensaren.Platform.Documents;

/// <summary>A table a document can hold: the source its table block names, and its label.</summary>
public sealed record DocTableChoice(string Source, string Label);
